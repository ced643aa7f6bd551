/*
 * One status line that takes progress reports from any thread and applies them on the main thread.
 * The status sets the colour and whether the spinner runs. A percent is shown only while busy.
 * AutoClose10 clears the text after ten seconds unless a newer report arrives first; _series
 * counts reports to tell them apart.
 */
using LanraVia;
using Xamarin.Forms;

namespace BraroTec.Helper
{
    /// <summary>
    /// One line of progress: the message (red for errors, green for success), a spinner while work
    /// is under way and the percent when one is given. Reports may come from any thread.
    /// </summary>
    public class ReportProgressControl : StackLayout, IReportProgressControl
    {
        readonly Label _label;
        readonly ActivityIndicator _activity;
        /// <summary>
        /// Counts reports; an AutoClose10 timer clears the text only if its number is still the
        /// latest. It is read and written only on the main thread.
        /// </summary>
        int _series;

        public ReportProgressControl(Style labelStyle)
        {
            Orientation = StackOrientation.Horizontal;
            Padding = 0;
            _activity = new ActivityIndicator { IsRunning = false, IsVisible = false, HeightRequest = 20, WidthRequest = 20 };
            _label = new Label { VerticalOptions = LayoutOptions.Center };
            if (labelStyle != null)
                _label.Style = labelStyle;
            Children.Add(_activity);
            Children.Add(_label);
        }

        /// <summary>
        /// Always returns true: the control never asks the reporter to stop.
        /// </summary>
        public bool ReportProgress(string message, eReportStatus status = eReportStatus.Info, int percent = 0)
        {
            // Views may only be changed on the main thread, so the whole update is queued there
            // and the caller returns at once.
            Device.BeginInvokeOnMainThread(() =>
            {
                bool busy = IsBusy(status);
                _activity.IsVisible = busy;
                _activity.IsRunning = busy;
                // For example ("Loading", Busy, 40) shows "Loading 40%", while ("Loading", Done,
                // 40) shows just "Loading".
                _label.Text = percent > 0 && busy ? $"{message} {percent}%" : message;
                // Red wins over green; statuses in neither list get the default colour.
                _label.TextColor = IsError(status) ? Color.Red : IsSuccess(status) ? Color.Green : Color.Default;
                if (status == eReportStatus.AutoClose10)
                {
                    // If an AutoClose10 report makes _series 5 and a later report makes it 6, the
                    // check in the timer fails and the later text stays.
                    int series = ++_series;
                    Device.StartTimer(System.TimeSpan.FromSeconds(10), () =>
                    {
                        if (series == _series)
                            _label.Text = string.Empty;
                        // Returning false makes the timer fire only once.
                        return false;
                    });
                }
                else
                    _series++;
            });
            return true;
        }

        /// <summary>
        /// Clears the line for a new series of reports.
        /// </summary>
        public void Restart()
        {
            // An empty Info report stops the spinner, resets the colour and cancels a pending
            // auto-clear.
            ReportProgress(string.Empty, eReportStatus.Info);
        }

        /// <summary>
        /// The statuses that show the running spinner; any status not listed here hides it.
        /// </summary>
        static bool IsBusy(eReportStatus status)
        {
            switch (status)
            {
                case eReportStatus.Start:
                case eReportStatus.start:
                case eReportStatus.Started:
                case eReportStatus.started:
                case eReportStatus.STARTED:
                case eReportStatus.StartShort:
                case eReportStatus.Busy:
                case eReportStatus.busy:
                case eReportStatus.progress:
                case eReportStatus.Active:
                case eReportStatus.Working:
                case eReportStatus.Processing:
                case eReportStatus.DownloadStart:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The statuses shown in red.
        /// </summary>
        static bool IsError(eReportStatus status)
        {
            switch (status)
            {
                case eReportStatus.Error:
                case eReportStatus.error:
                case eReportStatus.Excepion:
                case eReportStatus.ErrorMessage:
                case eReportStatus.CriticalError:
                case eReportStatus.RED:
                case eReportStatus.PermanentProblem:
                case eReportStatus.notConnected:
                case eReportStatus.MessageNoInternet:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The statuses shown in green.
        /// </summary>
        static bool IsSuccess(eReportStatus status)
        {
            switch (status)
            {
                case eReportStatus.Ok:
                case eReportStatus.ok:
                case eReportStatus.Done:
                case eReportStatus.FinishOk:
                case eReportStatus.Ready:
                case eReportStatus.Complete:
                case eReportStatus.completed:
                case eReportStatus.GREEN:
                case eReportStatus.PermanentOk:
                case eReportStatus.DownloadFinish:
                    return true;
                default:
                    return false;
            }
        }
    }
}
