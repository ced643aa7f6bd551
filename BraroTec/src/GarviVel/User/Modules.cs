/*
 * Module is one licensed article as stored in a user's PersonalData. Modules holds static helpers
 * over those records and over the catalog from AllModulesManager. Article numbers are compared
 * with IsSameArticle, which treats a number that extends another as the same article.
 * ComputeModulesStatus recomputes each module's ActivationStatus from its activation records,
 * order state, lock flag and the user's other modules. The readiness properties then read that
 * status, and ReplaceBundles splits combined bundle articles into their parts.
 */
using System.Collections.Generic;
using System.Linq;
using LanraVia;
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NavigatorMapData;
using LanraVia.Navi.Profiles;
using LanraVia.Search;
using LanraviaApp = BraroTec.License.AccountManager;
using GarviVel.User.Licenses;
using GarviVel.User.SpecificVersion;

#pragma warning disable 1587

namespace GarviVel.User
{
    
    public class Module : IEquatable<Module>
    {
        [JsonProperty("Id")]
        public int Id { get; set; }
        
        [JsonProperty("Updated")]
        public DateTime Updated { get; set; }

        [JsonProperty("Created")]
        public DateTime Created { get; set; }

        [JsonProperty("ClientId")]
        public int ClientId { get; set; }

        [JsonProperty("Serial")]
        public string Serial { get; set; }

        /// <summary>
        ///"QvArticleNo": "900100"
        /// </summary>
        [JsonProperty("QvArticleNo")]
        public string QvArticleNo { get; set; }

        [JsonProperty("MaxUsage")]
        public int MaxUsage { get; set; }
        
        [JsonProperty("Locked")]
        public short Locked { get; set; }
        
        [JsonProperty("UsageDays")]
        public int UsageDays { get; set; }
        
        [JsonProperty("DownloadLink")]
        public string DownloadLink { get; set; }
        
        [JsonProperty("DownloadInfo")]
        public string DownloadInfo { get; set; }

        /// <summary>
        /// "WebNavigator Windows Bundle"
        /// </summary>
        string _name;
        
        /// <summary>
        /// A missing name is looked up in the catalog by article number on each read until a
        /// non-empty one is found; an unknown article yields "" and the lookup repeats next time.
        /// </summary>
        [JsonProperty("Name")]
        public string Name
        {
            get
            {
                if (string.IsNullOrEmpty(_name))
                    _name = Modules.GetName(QvArticleNo);
                
                return _name;
            }

            set
            {
                _name = value;
            }
        }

        [JsonProperty("OrderStatus")]
        public string OrderStatus { get; set; } // ordered payed storno imported locked

        [JsonProperty("ImportStatus")]
        public int ImportStatus { get; set; }

        [JsonProperty("ActivationStatus")]
        public ModuleActivationStatus ActivationStatus { get; set; }

        /// <summary>
        /// Set by ComputeModuleActivationStatus to the record for the current device when one
        /// exists, otherwise null.
        /// </summary>
        [JsonProperty("Activation")]
        public ActivationRecord Activation { get; set; } 

        [JsonProperty("Activations")] 
        public List<ActivationRecord> Activations { get; set; } = new List<ActivationRecord>();

        /// <summary>
        /// For the six listed article numbers a UsageDays of 0 becomes 365. Expires then turns into
        /// Created plus 365 days instead of DateTime.MinValue, and the module stops counting as
        /// never expiring.
        /// </summary>
        internal void FixPropertiesManual()
        {
            var articleno = this.QvArticleNo;
            
            if (articleno == "S00505" || articleno == "S00409" || articleno == "S00410" || articleno == "S00411"
                || articleno == "S07005" || articleno == "S07010")
            {
                if (UsageDays == 0)
                {
                    UsageDays = 365;
                }
            }
        }

        /// <summary>
        /// Both mutators set _needComputeStatus, which ComputeModuleActivationStatus clears.
        /// </summary>
        public void ActivationsAdd(ActivationRecord a)
        {
            Activations.Add(a);
            _needComputeStatus = true;
        }

        public void ActivationsSet(List<ActivationRecord> a)
        {
            Activations = a;
            _needComputeStatus = true;
        }

        bool _needComputeStatus = false;
        
        /// <summary>
        /// Builds a deactivation record: a clone of the current Activation with Status 6 and the
        /// current time, appended to Activations and returned. Requires Activation to be set, which
        /// happens only when the module was computed as activated on this device. RemoveDeactivated
        /// later removes this record together with the device's matching record.
        /// </summary>
        public ActivationRecord GetDeactivate()
        {
            ActivationRecord a = Activation.Clone();
            a.Status = 6;
            a.Created = DateTime.Now;
            ActivationsAdd(a);
            return a;
        }

        [JsonIgnore]
        public bool DebugMode { get; set; } = false;
        public static Module CreateDebugModule()
        {
            return new Module() {DebugMode = true};
        }
        
        /// <summary>
        /// Created plus UsageDays, e.g. UsageDays 30 gives Created + 30 days; UsageDays 0 gives
        /// DateTime.MinValue, which NeverExpires reads as unlimited.
        /// </summary>
        public DateTime Expires
        {
            get
            {
                if (UsageDays != 0)
                    return Created + TimeSpan.FromDays(UsageDays);

                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Counts every record, including deactivation records until RemoveDeactivated purges them.
        /// </summary>
        public int ActUsage
        {
            get
            {
                return Activations.Count;
            }
        }

        /// <summary>
        /// Modules with activations are computed first. When the rest then check whether another
        /// module of the same article IsActivated, those statuses are already current. Each module
        /// is compared against all the other modules in the list, excluded by reference.
        /// </summary>
        public static void ComputeModulesStatus(PersonalData personaldata)
        {
            if (personaldata.Modules == null)
                return;
            
            foreach (Module module in personaldata.Modules.Where((m) => m.ActUsage > 0)) // activated modules first
            {
                List<Module> workmodules = personaldata.Modules.Where((m) => m !=  module).ToList();
                module.ComputeModuleActivationStatus(personaldata, workmodules);
            }
            foreach (Module module in personaldata.Modules.Where((m) => m.ActUsage == 0)) // non activated modules last
            {
                List<Module> workmodules = personaldata.Modules.Where((m) => m !=  module).ToList();
                module.ComputeModuleActivationStatus(personaldata, workmodules);
            }
        }

        /// <summary>
        /// Each pass removes the first record with Status 6, then the first record for the same
        /// DeviceId with a different status. For example, an activation on device X plus its
        /// deactivation on X leave nothing. A Status 6 record without a partner is removed alone.
        /// The counter k caps the passes at 25 times the starting record count, plus one.
        /// </summary>
        public static void RemoveDeactivated(Module module)
        {
            int i = module.Activations.Count * 25;
            int k = 0;
            while (true)
            {
                ActivationRecord d1 = module.Activations.Find((a) => a.Status == 6);
                if (d1 == null)
                    break;
                
                module.Activations.Remove(d1);
                ActivationRecord d2 = module.Activations.Find((a) => a.Status != d1.Status && a.DeviceId == d1.DeviceId);
                if (d2 != null)
                    module.Activations.Remove(d2);

                k++;
                if (k > i)
                    break;
            }
        }
        
        /// <summary>
        /// Checks run in a fixed order and the first match sets ActivationStatus: not importable
        /// (non-demo only), locked, no activations, activation on this device, activation by
        /// another client, usage limit reached, same article activated in another module, and
        /// otherwise NotActivated. Activation is cleared first, so it holds a record only in the
        /// Activated case.
        /// </summary>
        void ComputeModuleActivationStatus(PersonalData personaldata, List<Module> othermodulessameclient)
        {
            Activation = null;
            _needComputeStatus = false;

            if (QvArticleNo.StartsWith("S00409"))
                CommonHelper.StaticBreakpoint();
           
            if (Serial.Contains("28638"))
                CommonHelper.StaticBreakpoint();
            
            // Deactivation pairs are purged before counting, so they neither take a usage slot nor
            // match this device.
            RemoveDeactivated(this);

            if (!IsDemo)
            {
                if (!Modules.IsImportable(QvArticleNo))
                {
                    ActivationStatus = ModuleActivationStatus.Useless;
                    return;
                }
           
                // Rewrites the stored MaxUsage for non-demo modules: INT011 and easyroutes
                // articles are set to one use, and a stored limit of 1 on any other article is
                // raised to 2.
                if (QvArticleNo == "S07999" || QvArticleNo == "INT011" || IsDemo || IsEasyroutes)
                    MaxUsage = 1;
                else if(MaxUsage == 1) // old native activations
                    MaxUsage = 2;
            }

            if (IsLocked)
            {
                ActivationStatus = ModuleActivationStatus.NotAvailable;
                return;
            }

            // With no records: Available if another module of the same article is activated and
            // never expires, NotActivated for a paid, imported or demo order, Waiting while still
            // ordered, and otherwise Error, e.g. for storno.
            if (Activations.Count == 0)
            {
                if (othermodulessameclient.Any((m) => Modules.IsSameArticle(m.QvArticleNo, QvArticleNo) && m.IsActivated && m.NeverExpires))
                {
                    ActivationStatus = ModuleActivationStatus.Available; // multiple licenses of same kind
                    return;
                }
                
                if (IsOrderOk)
                {
                    ActivationStatus = ModuleActivationStatus.NotActivated;
                    return;
                }

                if (IsOrderStillBusy)
                {
                    ActivationStatus = ModuleActivationStatus.Waiting;
                    return;
                }

                ActivationStatus = ModuleActivationStatus.Error;
                return;
            }

            if (Activations.Any((a) => a.DeviceId == personaldata.DeviceId))
            {
                Activation = Activations.First((a) => a.DeviceId == personaldata.DeviceId);
                ActivationStatus = ModuleActivationStatus.Activated;
                return;
            }

            if (Activations.Any((a) => a.ClientId != 0 && a.ClientId != personaldata.ClientId))
            {
                ActivationStatus = ModuleActivationStatus.ErrorOtherClient;
                return;
            }

            // Example: MaxUsage 2 with records for two other devices of the same client gives
            // NotAvailable.
            if (this.Activations.Count >= MaxUsage)
            {
                ActivationStatus = ModuleActivationStatus.NotAvailable;
                return;
            }

            if (othermodulessameclient.Any((m) => Modules.IsSameArticle(m.QvArticleNo, QvArticleNo) && m.IsActivated))
            {
                ActivationStatus = ModuleActivationStatus.Available; // multiple licenses of same kind
                return;
            }

            ActivationStatus = ModuleActivationStatus.NotActivated;
        }

        /// <summary>
        /// True for a module whose order went through but that still awaits activation, and is
        /// unlocked and unexpired.
        /// </summary>
        public bool IsNewModuleNotActivated
        {
            get { return IsOrderOk && !IsExpired && !IsLocked && IsNotActivated; }
        }

        public bool IsActivated
        {
            get { return ActivationStatus == ModuleActivationStatus.Activated; }
        }

        public bool IsNotActivated
        {
            get { return ActivationStatus == ModuleActivationStatus.NotActivated; }
        }

        /// <summary>
        /// DateTime.MinValue has year 1, so a module with UsageDays 0 counts as never expiring; any
        /// Expires before year 2000 does as well.
        /// </summary>
        public bool NeverExpires
        {
            get { return this.Expires.Year < 2e3; }
        }
        
        public bool IsExpired
        {
            get
            {
                if (NeverExpires)
                    return false;
                return  (Expires - DateTime.Now).TotalDays < 0;
            }
        }

        public bool IsDemo
        {
            get { return QvArticleNo == "QVXDEMO" || QvArticleNo == "S07999"; }
        }

        public bool IsEasyroutes
        {
            get { return QvArticleNo == "3902" || QvArticleNo == "4304" || QvArticleNo == "4317"; }
        }

        public bool IsOrderStillBusy
        {
            get { return OrderStatus == Modules.SHOPSTATUS_ORDERED; }
        }

        public bool IsOrderOk
        {
            get { return OrderStatus == Modules.SHOPSTATUS_IMPORTED || OrderStatus == Modules.SHOPSTATUS_PAYED || IsDemo; }
        }

        public bool IsLocked
        {
            get { return Locked != 0; }
        }

        /// <summary>
        /// DebugMode, set by CreateDebugModule, bypasses all checks. Otherwise the order must be
        /// OK, and the module unlocked, activated on this device and unexpired.
        /// </summary>
        public bool IsReadyToUse
        {
            get { return DebugMode || (IsOrderOk && !IsLocked && IsActivated && !IsExpired); }
        }

        public bool IsReadyToUseIgnoreExpired
        {
            get { return  DebugMode || (IsOrderOk && !IsLocked && IsActivated); }
        }

        public double UsageDaysLeft
        {
            get
            {
                // The remaining days are rounded to a whole number and clamped at 0, e.g. 29.6
                // days left gives 30 and a past expiry gives 0.
                double  days = Math.Round(Math.Round((this.Expires - DateTime.Now).TotalDays));
                return days > 0 ? days : 0;
            }
        }
        
        /// <summary>
        /// Maps the rounded days left to text: never-expiring gives an empty string, 0 the expired
        /// text, 1 tomorrow, 2 to 29 a days-left count, and 30 or more the expiry date in short
        /// date format.
        /// </summary>
        public string ExpireInfo
        {
            get
            {
                if (NeverExpires)
                    return string.Empty;

                double days = UsageDaysLeft;
                if (days == 0)
                    return LanraVia.Localization.AppResources.ExpireExpired;

                if (days < 1)
                    return LanraVia.Localization.AppResources.TextToday;

                if (days < 2)
                    return LanraVia.Localization.AppResources.TextTomorrow;

                if (days < 30)
                    return string.Format(LanraVia.Localization.AppResources.ExpireDaysLeft, (int)days);

                return string.Format(LanraVia.Localization.AppResources.ExpireValidUntil, Expires.ToString("d"));
            }
        }

        public override string ToString()
        {
            return this.QvArticleNo + " " + this.Name + " " + this.MaxUsage;
        }

        public string ToString7()
        {
            return this.QvArticleNo + " " + this.Serial + " " + this.Name;
        }

        /// <summary>
        /// MemberwiseClone is shallow: the copy shares the Activations list and the Activation
        /// record with the original.
        /// </summary>
        public Module Clone()
        {
            return this.MemberwiseClone() as Module;
        }

        /// <summary>
        /// Two modules are equal when their article numbers match by IsSameArticle, whatever their
        /// serials. EqualityComparer&lt;Module&gt;.Default, and so List&lt;Module&gt;.Contains,
        /// uses this.
        /// </summary>
        bool IEquatable<Module>.Equals(Module other)
        {
            if (other == null)
                return false;
            if (object.ReferenceEquals(this, other))
                return true;
            return Modules.IsSameArticle(this.QvArticleNo, other.QvArticleNo);
        }

        /// <summary>
        /// Hashes only the first six characters, so numbers that IsSameArticle matches by prefix,
        /// e.g. "S00409" and "S00409-S00410", get the same hash. Shorter numbers are hashed whole,
        /// and null or empty gives 0.
        /// </summary>
        public override int GetHashCode()
        {
            if (!string.IsNullOrEmpty(this.QvArticleNo))
            {
                if (this.QvArticleNo.Length >= 6)
                    return (this.QvArticleNo.Substring(0, 6)).GetHashCode();
                else
                    return (this.QvArticleNo).GetHashCode();
            }
            else
                return 0;
        }
    }

    class Modules
    {
        /// <summary>
        /// Order status strings as stored in Module.OrderStatus.
        /// </summary>
        internal const string SHOPSTATUS_ORDERED = "ordered";
        internal const string SHOPSTATUS_PAYED = "payed";
        internal const string SHOPSTATUS_STORNO = "storno";
        internal const string SHOPSTATUS_IMPORTED = "imported";
        internal const string SHOPSTATUS_LOCKED = "locked";

        /// <summary>
        /// Any other value, including null, maps to ShopStatus.unknown.
        /// </summary>
        public static ShopStatus ShopStatusFromString(string status)
        {
            switch (status)
            {
                case SHOPSTATUS_ORDERED:
                    return ShopStatus.Ordered;
                case SHOPSTATUS_PAYED:
                    return ShopStatus.Payed;
                case SHOPSTATUS_STORNO:
                    return ShopStatus.Storno;
                case SHOPSTATUS_IMPORTED:
                    return ShopStatus.Imported;
                case SHOPSTATUS_LOCKED:
                    return ShopStatus.Locked;
                default:
                    return ShopStatus.unknown;
            }
        }

        static AllModulesManager _allModulesManager;
        
        internal static List<Module> AllModules
        {
            get { return AllModulesManager.AllModules; }
        }

        static Module Create(int importstatus, string qvarticleno, string name)
        {
            return new Module() { ImportStatus = importstatus, QvArticleNo = qvarticleno, Name = name};
        }

        /// <summary>
        /// Free modules are always allowed. Otherwise the user's modules are searched for one of
        /// the same article that is neither locked nor expired; activation status is not checked
        /// here. A null module list yields NoLicenseForModuleFound, and the version check runs
        /// last.
        /// </summary>
        internal static ModuleUsageAllowed CanWeUseThisModule(string articleno, PersonalData personaldata, IVersion version)
        {
            if (IsQvFreeModule(articleno))
                return ModuleUsageAllowed.Yes;

            Module m = personaldata.Modules?.Find((m) => Modules.IsSameArticle(m.QvArticleNo, articleno) && !m.IsLocked && !m.IsExpired);
            if (m == null)
                return ModuleUsageAllowed.NoLicenseForModuleFound;

            if (m.IsExpired)
                return ModuleUsageAllowed.ModuleIsExpired;

            if (!version.IsAllowed(articleno))
                return ModuleUsageAllowed.DeniedByActualVersion;

            return ModuleUsageAllowed.Yes;
        }

        internal static bool AllowApertoSesamo(PersonalData personaldata)
        {
            // A null personaldata fails every ClientId comparison, so the && never reaches
            // CanWeUseThisModule.
            return ((personaldata?.ClientId == 12 || personaldata?.ClientId == 7 || personaldata?.ClientId == 269 || personaldata?.ClientId == 1) && (Modules.CanWeUseThisModule("900000", personaldata, LanraviaApp.ActualVersion) == ModuleUsageAllowed.Yes));
        }
        
        /// <summary>
        /// Merges by Serial. Unseen serials are added as the same instances. Existing ones take
        /// only the download link, download info, order status and usage limit from source, and
        /// keep their activations and other fields. If source repeats a serial, the later entry
        /// updates the one just added.
        /// </summary>
        internal static void JoinModuleLists(List<Module> dest, List<Module> source)
        {
            if (source == null)
                return;
            
            foreach (Module m in source)
            {
                Module sm = dest.Find((m2) => m2.Serial == m.Serial);
                if (sm == null)
                {
                    dest.Add(m);
                }
                else
                {
                    sm.DownloadLink = m.DownloadLink;
                    sm.DownloadInfo = m.DownloadInfo;
                    sm.OrderStatus = m.OrderStatus;
                    sm.MaxUsage = m.MaxUsage;
                }
            }
        }

        /// <summary>
        /// Candidate versions are all known versions for a verified user, plus the demo when the
        /// OEM configuration allows it. The first pass returns the ready module for the first
        /// candidate in list order. If none is ready, the second pass accepts expired non-demo
        /// modules and, lacking a break, keeps the match for the last candidate in the list.
        /// Returns null when the user has no modules or nothing matches.
        /// </summary>
        internal static Module FindLanraviaModule(PersonalData personaldata)
        {
            
            Module m1 = null;
            if (personaldata.Modules != null)
            {
                var availablelist = new List<IVersion>();

                if (personaldata.Verified)
                    availablelist.AddRange(GarviVel.User.SpecificVersion.HelperVersions.AllLanraviaVersions);
                
                if (LanraviaApp.OemConfig.AllowDemo)
                    availablelist.Add(new LanraviaDemo());
                
                foreach (IVersion available in availablelist)
                {
                    Module m2 = personaldata.Modules.Find((m) => m.IsReadyToUse && Modules.IsSameArticle(m.QvArticleNo, available.QvArticleNo));
                    if (m2 != null)
                    {
                        m1 = m2;
                        break;
                    }
                }

                if (m1 == null)
                    foreach (IVersion available in availablelist)
                    {
                        Module m2 = personaldata.Modules.Find((m) =>
                            m.IsReadyToUseIgnoreExpired && !m.IsDemo && Modules.IsSameArticle(m.QvArticleNo, available.QvArticleNo));
                        if (m2 != null)
                        {
                            m1 = m2; 
                        }
                    }
            }
            return m1;
        }

        /// <summary>
        /// Examples: "S00409" and "S00409-S00410" match because one starts with the other and both
        /// have at least six characters. "1234" and "12345" do not match, being unequal and shorter
        /// than six. Null or empty never matches.
        /// </summary>
        internal static bool IsSameArticle(string articleno1, string articleno2)
        {
            if (String.IsNullOrEmpty(articleno1) || String.IsNullOrEmpty(articleno2))
                return false;

            if (articleno1 == articleno2)
                return true;

            if (articleno1.Length < 6 || articleno2.Length < 6)
                return false;
            
            if (articleno1.StartsWithCaseInvariant(articleno2)) // 1 = longer or equal to 2
                return true;
            if (articleno2.StartsWithCaseInvariant(articleno1)) // 2 = longer or equal to 1
                return true;

            return false;
        }
        
        /// <summary>
        /// Maps the two listed search sources to their catalog modules; any other source gives
        /// null.
        /// </summary>
        internal static Module GetModule(SearchParameter.eWhere where)
        {
            if (where == SearchParameter.eWhere.Navteq)
                return GetModule("S07005");
            if (where == SearchParameter.eWhere.Navteq_TollRoads)
                return GetModule("S07010");
            
            return null;
        }

        /// <summary>
        /// Builds the catalog modules relevant to a routing profile's engine. Entries are null
        /// where the catalog lacks the article, and an engine not handled here gives null.
        /// </summary>
        internal static List<Module> GetModules(Profile profile)
        {
            Module stdtoll = GetModule("S07010");
            Module qvxdemo = GetModule("QVXDEMO");
            Module demo = GetModule("S07999");
            var qvxbasearticle = LanraviaApp.ActualVersion.QvArticleNo;

            if (profile.HasOption(MoreOptionFlags.FlagGuessWorldwide))
            {
                return new List<Module>() {stdtoll, qvxdemo, demo};
            }
            
            switch (profile.Engine)
            {
                case OptionFlags.FlagOsrm:
                    if (profile.HasOption(MoreOptionFlags.FlagRouteWorldwide))
                        return new List<Module>() {stdtoll, qvxdemo, demo};
                    else
                        return new List<Module>() {GetModule(qvxbasearticle), GetModule("S07005"), GetModule("S07010"), qvxdemo, demo};
                case OptionFlags.FlagItinero:
                    return new List<Module>() {stdtoll, qvxdemo, demo};
                case OptionFlags.FlagNaviErweitert:
                    return new List<Module>() {GetModule(qvxbasearticle), GetModule("S07005"), stdtoll, qvxdemo, demo};
            }
            return null;
        }
        
        public static string ExtractArticleNo(string name)
        {
            // Returns the first V or R followed by five digits, e.g. "map_R10711.dat" gives
            // "R10711"; no match gives an empty string.
            const string fileEx1 = @"(V|R)(\d{5})";
            return Regex.Match(name, fileEx1).Value;
        }
            
        /// <summary>
        /// Returns the first catalog module whose article number matches by IsSameArticle, or null.
        /// </summary>
        internal static Module GetModule(string articleno)
        {
            return AllModules.Find((m) => Modules.IsSameArticle(articleno, m.QvArticleNo));
        }

        internal static string GetName(string articleno)
        {
            Module m = AllModules.Find((m) => Modules.IsSameArticle(articleno, m.QvArticleNo));

            if (m == null)
                return "";

            return m.Name;
        }
      
        /// <summary>
        /// Only catalog entries with ImportStatus 1 or 4 count; an article not in the catalog is
        /// not importable.
        /// </summary>
        internal static bool IsImportable(string articleno)
        {
            Module m = AllModules.Find((m) => Modules.IsSameArticle(articleno, m.QvArticleNo) && (m.ImportStatus == 1 || m.ImportStatus == 4));
            return m != null; 
        }
        
        internal static bool IsQvFreeModule(string articleno)
        {
            // Example: "F01234" is free by its prefix, "900054" by the list.
            return _unlockFreeModules.Contains(articleno) || articleno.StartsWith("F0");
        }

        internal static async Task UpdateAllModules()
        {
           await AllModulesManager.CheckUpdate();
        }

        /// <summary>
        /// Splits bundle modules whose article number joins two numbers with '-' into separate
        /// modules. The candidates are copied into onreplacelist first, so jtlmodules can be
        /// changed while iterating, and cancelled orders are skipped.
        /// </summary>
        internal static void ReplaceBundles(ref List<Module> jtlmodules)
        {
            List<Module> onreplacelist = jtlmodules.Where((m) => 
                (
                    m.QvArticleNo.Contains("S00409-S00410") 
                    || m.QvArticleNo.Contains("S00409-S00411")
                    || m.QvArticleNo.Contains("S00410-S00411")
                    || m.QvArticleNo.StartsWithCaseInvariant("V13003-S004")
                    || m.QvArticleNo.StartsWithCaseInvariant("R10711-S004")
                    || m.QvArticleNo.StartsWithCaseInvariant("R10101-S004")
                    || m.QvArticleNo.StartsWithCaseInvariant("R10102-S004")
                )  && m.OrderStatus != Modules.SHOPSTATUS_STORNO)
                .ToList();

            foreach (Module m in onreplacelist)
            {
                // Each bundle is handled in its own try; a failure discards that bundle's
                // remaining work and the loop moves on to the next.
                try
                {
                    // Only the first two parts are used, and both must be catalog articles by
                    // exact match, otherwise the bundle stays. Once the bundle is removed, a first
                    // part from the listed base articles and a second part starting with S004 are
                    // each re-added as clones. If neither applies, the bundle is dropped with
                    // nothing added. Each clone's serial has the bundle number replaced by its own
                    // article number, and each clone shares the bundle's Activations list.
                    string[] originalarticlenos = m.QvArticleNo.Split('-');
                    var a1 = AllModules.Find((m2) => m2.QvArticleNo == originalarticlenos[0]);
                    var a2 = AllModules.Find((m2) => m2.QvArticleNo == originalarticlenos[1]);
                    
                    if (a1 != null && a2 != null)
                    {
                        jtlmodules.Remove(m);

                        if (a1.QvArticleNo == "R10101" 
                            || a1.QvArticleNo == "R10102"
                            || a1.QvArticleNo == "V13003" 
                            || a1.QvArticleNo == "R10711")
                        {
                            Module m1 = m.Clone();
                            m1.Name = a1.Name;
                            m1.QvArticleNo = a1.QvArticleNo;
                            m1.Serial = m.Serial.Replace(m.QvArticleNo, m1.QvArticleNo);
                            jtlmodules.Add(m1);
                        }
                        
                        if (a2.QvArticleNo.StartsWithCaseInvariant("S004"))
                        {
                            Module m2 = m.Clone();
                            m2.Name = a2.Name;
                            m2.QvArticleNo = a2.QvArticleNo;
                            m2.DownloadLink = "https://downloads.example/download-software";
                            m2.DownloadInfo = "Download ca 60 MB";
                            // The second part gets a fixed 365 usage days, so it expires one year
                            // after the bundle's Created date.
                            m2.UsageDays = 365;
                            m2.Serial  = m.Serial.Replace(m.QvArticleNo, m2.QvArticleNo);
                            jtlmodules.Add(m2);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }
        
        private static List<string> _unlockFreeModules = new List<string>() {"900054", "F00000"};

        /// <summary>
        /// Returns the articles accepted in place of requiredarticle, e.g. "S07005" also accepts
        /// "S07010"; an unlisted article gives an empty list, never null.
        /// </summary>
        public static List<string> AlternativeArticle(string requiredarticle)
        {
            switch (requiredarticle)
            {
                case "S07005":
                    return new List<string>() { "S07010" };
                
                case "S00400":
                    return new List<string>() { "S00401" };
                
                case "900655":
                    return new List<string>() { "R51030" };
                
                case "900054":
                    return new List<string>() { "R90001" };
                    
                    case "90461A":
                    return new List<string>() { "904611", "904612" };
                    
                case "904601":
                case "R10605":
                    case "904600":
                case "R19600":
                        return new List<string>() {"904605", "904606", "904607", "R10600", "R10605", "R10610", "R10620", "R10630"};
                    
                case "F00001":
                    return new List<string>() { "S00400", "S00401" };
            }
            return new List<string>();
        }
    }
}
