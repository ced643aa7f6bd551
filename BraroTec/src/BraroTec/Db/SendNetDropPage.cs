/*
 * Builds a page that sends a selection to a device found on the local network: either the given
 * marks or, without them, the whole viewmodel. The constructor wires everything through captured
 * locals. filldestpicker scans through GetDeviceList and fills the picker. The picker's OnNewValue
 * sets dest and shows that device's own parameter view. The send button runs dest.Send on a worker
 * task. Progress and errors all go to one ReportProgressControl. When PowerExt is unavailable or
 * NetDrop is inactive, the whole layout is disabled and only the status is shown.
 */
using LanraVia.Db;
using BraroTec.Helper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Button = Xamarin.Forms.Button;

namespace BraroTec.Db
{
	public class SendNetDropPage : ContentPage
	{
		/// <summary>
		/// Sends to a device found in the local network using PowerExt NetDrop
		/// </summary>
		/// <param name="viewmodel">Viewmodel holding the data</param>
		/// <param name="marks">List of marks to export/send if given, otherwise sends everything from viewmodel</param>
		public SendNetDropPage(LanraVia.Db.ViewModel viewmodel, LanraVia.Db.Categorie cat, List<IMark> marks)
		{
			// The chosen destination. It stays null until the picker reports a value and is shared
			// by the scan, picker and send lambdas below.
			LanraVia.Db.IExternalDataProvider dest = null;
			LanraVia.Db.Selection selection;
			BraroTec.Helper.ReportProgressControl progress = new Helper.ReportProgressControl(null);


			Title = "NetDrop";
			IconImageSource = HelperXF.ImageSourceFromResource("export");

			var btnHelp = new ToolbarItem
			{
				IconImageSource = HelperXF.ImageSourceFromResource("help"),
				Text = LanraVia.Localization.AppResources.HelpPageTitle,
				Order = ToolbarItemOrder.Primary,
			};
			btnHelp.Clicked += (s, e) => HelperXF.Help(Title, null, "20_overview:85_powerext");
			this.ToolbarItems.Add(btnHelp);

			// Given marks are wrapped as IMarkEx against the viewmodel. Without them, the
			// selection comes from FileEx.Create over the whole viewmodel.
			if (marks != null)
			{
				IEnumerable<IMarkEx> mex = marks.Select(m => LanraVia.Db.DbHelper.NewMarkEx(m, viewmodel));
				selection = new Selection(mex);
			}
			else
			{
				selection = LanraVia.Db.FileEx.Create(viewmodel);
			}
			if (!selection.CanExportSend)
				_ = selection.Datatype;

			Button btnSend;
			Button btnRefresh;
			Label lblInformation;

			btnSend = new Button { Text = LanraVia.Localization.AppResources.TextSend };
			btnSend.HorizontalOptions = LayoutOptions.Start;
			btnRefresh = new Button { ImageSource = HelperXF.ImageSourceFromGarrarelResource("refresh" + LanraVia.PlatformDependant.Theme) };
			btnRefresh.HorizontalOptions = LayoutOptions.End;
			btnRefresh.BackgroundColor = Color.Transparent;
			btnRefresh.VerticalOptions = LayoutOptions.Center;

			// Will be filled when things are ready
			var destoptionspanel = new ContentView();

			var destpicker = new OptionPicker<LanraVia.Db.IExternalDataProvider>(LanraVia.Localization.AppResources.TextDevice);
			destpicker.VerticalOptions = LayoutOptions.Center;

			// full forces a new network scan. Otherwise, once a device is chosen, the list is just
			// that device. The first call runs with dest still null, so it always scans.
			Action<bool> filldestpicker = async (bool full) =>
			{
				progress.ReportProgress("Scanning...", LanraVia.eReportStatus.Working, 0);
				btnRefresh.IsEnabled = false;
				// The name is saved and restored around the picker assignments because OnNewValue
				// also writes _lastChoice. Find then reselects a device with that name, or yields
				// null when none matches.
				string lastchoice = _lastChoice;
				List<LanraVia.Db.IExternalDataProvider> potentialdestinations;
				if (dest == null || full)
				{
					potentialdestinations = await GetDeviceList(selection);
				}
				else
				{
					potentialdestinations = new List<LanraVia.Db.IExternalDataProvider>() { dest };
				}

				destpicker.ValueLabels = potentialdestinations.Select(v => v.Name).ToList();
				destpicker.Values = potentialdestinations;
				_lastChoice = lastchoice;
				destpicker.SelectedItem = destpicker.Values.Find(d => d.Name == _lastChoice);
				destpicker.SetLabel(LanraVia.Db.DbHelper.CountRecords(LanraVia.Db.EnumsConsts.eDatatypes.Connection, potentialdestinations.Count));

				string msg;
				// A scan error takes precedence over the no-device message. When devices were
				// found and there was no error, the status is cleared.
				if (!string.IsNullOrEmpty(_scanError))
				{
					msg = _scanError;
				}
				else if (potentialdestinations.Count == 0)
					msg = string.Format(LanraVia.Localization.AppResources.SendNoDeviceFound, LanraVia.Db.DbHelper.DatatypesToString(selection.Datatype));
				else
					msg = "";
				progress.ReportProgress(msg, LanraVia.eReportStatus.PermanentOk);
				btnRefresh.IsEnabled = true;
			};

			// Choosing a device stores it, remembers its name and shows its send parameter view,
			// which reports through the shared progress control. A null value clears the panel and
			// disables sending.
			destpicker.OnNewValue += (v) =>
			{
				dest = v;
				_lastChoice = dest?.Name;
				var view = dest?.SendParameterControl(selection, progress.ReportProgress) as View;
				destoptionspanel.Content = view;
				btnSend.IsEnabled = dest != null;
			};
			filldestpicker(false);

			btnRefresh.Clicked += (s, e) => filldestpicker(true);

			var destline = StandardLayouts.StackLayoutRow(destpicker, btnRefresh);

			// If this selection was already sent successfully, the user must confirm before
			// sending again. Answering no cancels.
			btnSend.Clicked += async (s, e) =>
			{
				bool cancel = selection.SentOk;
				if (cancel)
					cancel = !await HelperXF.AskYeyNo(LanraVia.Localization.AppResources.DataWasSentAlready + "\n" + LanraVia.Localization.AppResources.QuestionSendAgain);

				if (cancel)
					return;

				progress.ReportProgress("Sending ...", LanraVia.eReportStatus.Working);
				btnSend.IsEnabled = false;
				// The send runs on a thread-pool task. An exception becomes a message shown as a
				// permanent problem and yields false, so SentOk is set only after a send that
				// completed.
				var res = await Task.Run(async () =>
				{
					try
					{
						await dest.Send(selection);
						return true;
					}
					catch (Exception ex)
					{
						string msg = LanraVia.HelperX.CreateExeptionMessage(ex);
						progress.ReportProgress(msg, LanraVia.eReportStatus.PermanentProblem);
						return false;
					}
				});
				btnSend.IsEnabled = true;
				if (res)
				{
					selection.SentOk = true;

					progress.ReportProgress(LanraVia.Localization.AppResources.TextSuccess, LanraVia.eReportStatus.PermanentOk);
				}
			};

			Label selectioninfo = new Label { Text = string.Format(LanraVia.Localization.AppResources.NetdropSend, selection.ToString()), Style = Styles.QvmTextLabelStyleAccent };

			var sendline = StandardLayouts.StackLayoutColumn(btnSend, progress);

			var layout = StandardLayouts.StackLayoutColumn(
				selectioninfo,
				destline,
				destoptionspanel,
				sendline,
				null,
				new Thickness(10)
				);

			if (!PowerExt.Available)
			{
				progress.ReportProgress(PowerExt.Status);
				layout.IsEnabled = false;
			}
			else if (!PowerExt.NetDropActive)
			{
				progress.ReportProgress(LanraVia.Localization.AppResources.NetdropPleaseActivate);
				layout.IsEnabled = false;
			}

			Content = layout;
		}

		/// <summary>
		/// Static, so a newly opened page reselects the device last chosen on any instance.
		/// </summary>
		static string _lastChoice;
		string _scanError;

		/// <summary>
		/// Clears _scanError, then scans for devices that accept the selection's data type. If the
		/// scan reports failure, the manager's worker status becomes the error text. The device
		/// list is returned in both cases, and exceptions reach the caller.
		/// </summary>
		async Task<List<IExternalDataProvider>> GetDeviceList(Selection selection)
		{
			_scanError = "";
			try
			{
				bool success = await App.NetDropManager.Scan(selection.Datatype);
				if (!success)
				{
					_scanError = App.NetDropManager.WorkerStatus;
				}
				return App.NetDropManager.AvailableDevices;
			}
			catch (Exception)
			{
				throw;
			}
		}
	}
}
