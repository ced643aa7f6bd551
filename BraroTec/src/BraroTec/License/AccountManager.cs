/*
 * Works out which product version and licensed modules the app may use, keeps that state in static
 * fields, and stores it in app settings. PersonalData lazily loads the user's module list from
 * settings, and writing it back saves it again. VerifyMeAtZallaVia rebuilds that list from the
 * server's file list. CheckMyGarrarelLicense then picks ActualVersion from the list, and when no
 * trial module is present it falls back to registering a device trial in CheckDemo. Setting
 * ActualVersion to a different version raises OnVersionChanged and turns off settings the new
 * version does not allow. The remaining methods answer permission questions and offer the shop,
 * asking each question only once per run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static LanraVia.Localization.AppResources;
using static LanraVia.Extensions;
using GarviVel;
using GarviVel.User;
using GarviVel.User.Licenses;
using GarviVel.User.SpecificVersion;
using GarviVel.User.Oem;

namespace BraroTec.License
{
    public class AccountManager
    {
        /// <summary>
        /// Backing field for ActualVersion; null means "not decided yet", and the getter replaces
        /// it with OemConfig.None.
        /// </summary>
        static IVersion _actualVersion;
        static PersonalData _pd;
        /// <summary>
        /// Must be assigned before ActualVersion, CheckDemo or any license check is used, because
        /// each of them reads it without a null check.
        /// </summary>
        internal static IOemConfig OemConfig { get; set; }

        public static event HelperVersions.VersionChangedDelegate OnVersionChanged;
        internal static IVersion ActualVersion
        {
            get
            {
                if (_actualVersion == null)
                {
                    _actualVersion = OemConfig.None;
                }
                return _actualVersion;
            }
            set
            {
                // The event and UpdateSettings only run when the new version differs from the old
                // one by HelperVersions.IsSame, so assigning the same version again has no side
                // effects.
                var changed = !HelperVersions.IsSame(value, _actualVersion);
                _actualVersion = value;
                if (changed == true)
                {
                    OnVersionChanged?.Invoke(_actualVersion);
                    UpdateSettings();
                }
            }
        }

        /// <summary>
        /// Started without being awaited from the ActualVersion setter. Passing false to IsAllowed
        /// keeps it from showing a dialog. It only ever switches the trip and Stau settings off and
        /// never back on.
        /// </summary>
        static async void UpdateSettings()
        {
            if (await AccountManager.IsAllowed(Function.Trip, false) != true)
            {
                App.Settings.NaviShowTrip = false;
            }

            if (await AccountManager.IsAllowed(Function.Stau, false) != true)
            {
                App.Settings.StauMapVisible = false;
            }
        }

        /// <summary>
        /// Creates a new Authentification object on every read, filled from the current
        /// PersonalData.Auth64.
        /// </summary>
        internal static LanraVia.User.Authentification QvUser
        {
            get
            {
                return new LanraVia.User.Authentification()
                {
                    UserPassword64 = PersonalData.Auth64
                };
            }
        }

        /// <summary>
        /// Lazily parsed from App.Settings on first read and cached after that. Callers read it,
        /// change the returned object and assign it back, and the setter then saves it to settings.
        /// </summary>
        internal static PersonalData PersonalData
        {
            get
            {
                if (_pd == null)
                {
                    _pd = PersonalData.CreateFromQVMSettings(App.Settings.PersonalData);
                }
                return _pd;
            }
            set
            {
                _pd = value;
                App.Settings.PersonalData = value.ToQVMSetting();
            }

        }


        private static async void GotoShop(string message)
        {
            if (await HelperXF.AskYeyNo(message) == true)
            {
                MainPageMasterDetail.Instance.NavigateToPage(PageIds.PurchasePage);
            }
        }




        #region ZallaVia Module


        /// <summary>
        /// Any exception, including the two thrown here on purpose, is caught below and passed to
        /// progress as CriticalError, so callers never see it. A user whose credentials are not OK
        /// returns early without a message.
        /// </summary>
        internal static async Task VerifyMeAtZallaVia(LanraVia.ReportProgressDelegate progress)
        {
            try
            {
                var auth = QvUser;

                if (!auth.IsOk)
                {
                    return;
                }

                await Modules.UpdateAllModules();

                var filesreader = new LanraVia.Packages.QvFiles();
                var server = OemConfig.GetServer(auth);

                var files = await filesreader.GetFiles(server, progress);
                // The reply is checked as raw text; any occurrence of "failed" or "error" counts
                // as a login failure.
                if (filesreader.RawData.ResultAsString.Contains("failed") || filesreader.RawData.ResultAsString.Contains("error"))
                {
                    HelperXF.Message(LanraVia.Localization.AppResources.ZallaViaLoginError);
                    throw new Exception(filesreader.RawData.ResultAsString);
                }

                // A raw reply of 24 characters or fewer is treated as empty and reported with its
                // text.
                if (filesreader.RawData.ResultAsString.Length <= 24)
                {
                    var logmessage = "No data from zallavia:\n" + filesreader.RawData.ResultAsString;
                    HelperXF.Message(logmessage);
                    throw new Exception(logmessage);
                }


                // Only modules whose ImportStatus is 4 or 3 can be matched against server files;
                // the order only affects which match Find returns, and that match is only checked
                // for null.
                var check = Modules.AllModules.Where(m => m.ImportStatus == 4).ToList();
                check.AddRange(Modules.AllModules.Where(m => m.ImportStatus == 3));



                // A server file is kept when its ModuleID starts with one of those article
                // numbers, ignoring case. Its serial is built from order and module, e.g. OrderNo
                // 1234 and ModuleID "ABC1" give "ZALLAVIA_1234_ABC1".
                var qvs = files.Files
                                .Where(f => check.Find(c => f.ModuleID.StartsWithCaseInvariant(c.QvArticleNo)) != null)
                                   .Select(f => new GarviVel.User.Module()
                                   {
                                       QvArticleNo = f.ModuleID,
                                       OrderStatus = f.Status,
                                       Created = f.Date,
                                       UsageDays = f.Expires,
                                       DownloadLink = f.Download,
                                       DownloadInfo = f.DownloadInfo,
                                       Serial = "ZALLAVIA_" + f.OrderNo + "_" + f.ModuleID, // create a number
                                       Activation = new ActivationRecord() { Created = f.Date },
                                   })
                                   .ToList();

                var actpd = PersonalData;

                // Only modules whose serial starts with "APPSTORE" survive. Earlier server modules
                // and the "CheckDemo" trial module are dropped, and the server set is then added
                // again in full.
                var appstoremod = actpd.Modules.Where(m => m.Serial.StartsWith("APPSTORE")).ToList();
                actpd.Modules = appstoremod;

                // only ok is taken
                var ok = qvs.Where(m => m.IsExpired == false && m.IsOrderOk == true).ToList();

                actpd.Modules.AddRange(ok);

                // Assigning the property back is what saves the rebuilt module list to settings.
                PersonalData = actpd;

            }
            catch (Exception ex)
            {
                progress?.Invoke(ex.Message, LanraVia.eReportStatus.CriticalError);
            }
        }

        #endregion

        #region Check/Activate

        /// <summary>
        /// Sorting by UsageDaysLeft in descending order makes each FirstOrDefault below pick the
        /// matching module with the most days left.
        /// </summary>
        internal static async Task CheckMyGarrarelLicense()
        {
            var pd = PersonalData;

            // get highest
            var allnaviwithlic = pd.Modules.OrderByDescending(m => m.UsageDaysLeft).ToList();

            // The first version in AllLanraviaVersions with a valid module wins, so that list order
            // sets precedence.
            foreach (var availVersion in OemConfig.AllLanraviaVersions)
            {
                availVersion.Module = allnaviwithlic.FirstOrDefault(m => m.IsExpired == false && m.QvArticleNo.StartsWithCaseInvariant(availVersion.QvArticleNo));
                if (availVersion.Module != null)
                {
                    ActualVersion = availVersion;
                    return;
                }
            }

            // check trial version
            var trialVersion = OemConfig.TrialVersion;
            // The trial is matched by exact article number, ignoring case, while full versions
            // above match by prefix. Expired modules are filtered out here, so an expired trial
            // module leaves Module null and leads into CheckDemo.
            trialVersion.Module = allnaviwithlic.FirstOrDefault(m => m.IsExpired == false && m.QvArticleNo.EqualCaseInvariant(trialVersion.QvArticleNo));
            if (trialVersion.Module != null)
            {
                if (!trialVersion.Module.IsExpired)
                {
                    ActualVersion = trialVersion;
                    return;
                }
            }
            // we need to activate Trial version
            else
            {
                var version = await CheckDemo();
                if (version != null)
                {
                    ActualVersion = version;
                    return;
                }
            }


            // Reached when no version matched and CheckDemo returned null, or if the trial check
            // above did not return.
            ActualVersion = OemConfig.None;
        }



        /// <summary>
        /// Returns the trial version with a new module attached, or null when there is no internet,
        /// the trial has expired, or any step throws. Exceptions are stored in
        /// CrashReport.CrashMessage instead of being rethrown.
        /// </summary>
        internal static async Task<IVersion> CheckDemo()
        {
            try
            {
                // check installed, free trial version and install
                if (App.HelperOS.IsConnectedInternet(false) != true)
                {
                    // The message is sent to the main thread because this method can be awaited
                    // from a background thread.
                    await Xamarin.Forms.Device.InvokeOnMainThreadAsync(() =>
                     {
                         HelperXF.Message(LanraVia.Localization.AppResources.TextNoInternet
                             + System.Environment.NewLine
                             + "We need connection to check and activate Trial version. Othereise GARRAREL will only run in limited Basic version.");
                     });
                    return null;
                }


                // The device id is combined with the OEM trial key, so the same device gets a
                // separate trial record per OEM config.
                var uniqueId = App.HelperOS.GetUniqueDeviceId() + "_" + OemConfig.TrialKey;

                var machinename = Xamarin.Essentials.DeviceInfo.Name;
                var nativelang = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

                var device = await LicManager.GetOrAddDevice(
                    new DeviceId(new List<string>() { uniqueId }, Xamarin.Forms.Device.RuntimePlatform + " " + Xamarin.Forms.Device.Idiom.ToString() + " " + Xamarin.Essentials.DeviceInfo.VersionString, nativelang),
                    machinename);

                // The trial module's dates come from the device record returned by the server, not
                // from the current time, so its age is counted from when that record was created.
                var countingtime = device.Created; // alwaya the same for one device

                if (device.IsNew == true)
                {
                    var message1 = LanraVia.Localization.AppResources.TrialStartMessage1;
                    var message2 = LanraVia.Localization.AppResources.TrialStartMessage2;
                    HelperXF.Message(message1 + Environment.NewLine + message2, "Welcome to " + OemConfig.AppName);
                }

                var version = OemConfig.TrialVersion;
                version.Module = new GarviVel.User.Module()
                {
                    Name = version.Name,
                    QvArticleNo = version.QvArticleNo,
                    Created = countingtime,
                    UsageDays = 10,
                    Serial = "CheckDemo",
                    Activation = new ActivationRecord()
                    {
                        Created = countingtime,
                    }
                };

                // Only a trial that has not expired is added to PersonalData and saved; an expired
                // one falls through to return null.
                if (version.Module.IsExpired == false)
                {
                    var pd = PersonalData;
                    pd.Modules.Add(version.Module);
                    PersonalData = pd;
                    return version;
                }
            }
            catch (Exception ex)
            {
                GarviVel.Report.CrashReport.CrashMessage = "There was an error checking status of the Trial period." + System.Environment.NewLine +  LanraVia.HelperX.CreateExeptionMessage(ex);
            }

            return null;
        }

        #endregion


        #region Module handling/info

        /// <summary>
        /// An empty article number always counts as usable. If Modules refuses, the dialog is
        /// started without being awaited, and false is returned at once.
        /// </summary>
        internal static bool CanWeUseThisModule(string articleno, string name)
        {
            if (string.IsNullOrEmpty(articleno) == true)
            {
                return true;
            }

            var retvalue = string.IsNullOrEmpty(articleno) ? ModuleUsageAllowed.Yes : Modules.CanWeUseThisModule(articleno, PersonalData, ActualVersion);

            if (retvalue == ModuleUsageAllowed.Yes)
            {
                return true;
            }

            ShowCantUseArticleDialog(articleno, name, retvalue);
            return false;
        }

        private static async void ShowCantUseArticleDialog(string articleno, string name, ModuleUsageAllowed reason, Function function = Function.Navi)
        {
            if (await HelperXF.AskYeyNo(string.Format(AccountArticleNoLicFound +"\n\n{0} - {1}\n\n" + AccountAskGotoShop, articleno, name)) == true)
            {
                await HelperXF.OpenUrl("https://navishop.example/shop/navi.php?qs=" + articleno);
            }
        }

        /// <summary>
        /// Static and shared by IsAllowed, which stores function names, and ShopMessage, which
        /// stores message texts. Each key suppresses its dialog for the rest of the process.
        /// </summary>
        static List<string> _messageAlready = new List<string>();

        public static async Task<bool> IsAllowed(Function function, bool showAlertIfNot = true)
        {
            if (ActualVersion.IsAllowed(function) == true)
            {
                return true;
            }

            // The key is added before the dialog is awaited, so a second call made while the
            // dialog is open does not ask again.
            if (showAlertIfNot == true && !_messageAlready.Contains(function.ToString()))
            {
                _messageAlready.Add(function.ToString()); // just once per start
                            
                var needversion = NeedVersion(function);

                if (await HelperXF.AskYeyNo(string.Format(AccountLanraviaVersionNeededForFunktion, function, needversion?.Name, "") + "\n\n" + AccountAskGotoShop) == true)
                {
                    await HelperXF.OpenUrl("https://navishop.example/shop/navi.php?qs=" + needversion.QvArticleNo);
                }
            }
            // Returns false whether or not the user opened the shop.
            return false;
        }

        public static async Task ShopMessage(string message)
        {
            if (!_messageAlready.Contains(message))
            {
                _messageAlready.Add(message); // just once per start

                if (await HelperXF.AskYeyNo(message + "\n\n" + AccountAskGotoShop) == true)
                {
                    await HelperXF.OpenUrl("https://navishop.example/shop/navi.php?qs=DrasaZa X Mobile");
                }
            }
        }

        /// <summary>
        /// Checks Basic, then Standard, then PU, and returns the first one that allows the
        /// function, or null when none does.
        /// </summary>
        private static IVersion NeedVersion(Function function)
        {
            var list = new List<IVersion>();
            list.Add(new GarrarelBasic());
            list.Add(new GarrarelStandard());
            list.Add(new GarrarelPU());

            foreach (var version in list)
            {
                if (version.IsAllowed(function) == true)
                {
                    return version;
                }
            }

            return null;
        }

        #endregion
    }



}
