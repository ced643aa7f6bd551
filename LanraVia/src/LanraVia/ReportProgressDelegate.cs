namespace LanraVia
{
    /// <summary>
    /// Kind of a progress report.
    /// </summary>
    public enum eReportStatus
    {
        Info,
        Start,
        Busy,
        Done,
        End,
        FinishOk,
        Error,
        DownloadStart,
        DownloadFinish,
        /// <summary>A message that closes itself after 10 seconds.</summary>
        AutoClose10,

        // The spellings the UI (001) reports with, from several generations of its code.
        Undefined, unknown, Normal,
        start, Started, started, STARTED, StartShort,
        busy, progress, Active, Working, Processing,
        Ok, ok, Ready, Complete, completed, Finished, Ended, GREEN, PermanentOk,
        error, Excepion, ErrorMessage, CriticalError, RED, PermanentProblem,
        cancelled, notConnected, MessageNoInternet,
    }

    /// <summary>
    /// Receives progress reports; returns false to ask the reporter to stop.
    /// </summary>
    public delegate bool ReportProgressDelegate(string message, eReportStatus status, int percent = 0);

    /// <summary>
    /// Ready-made progress receivers.
    /// </summary>
    public static class ReportProgressHelper
    {
        /// <summary>Shows nothing and never asks to stop.</summary>
        public static ReportProgressDelegate NoProgress { get; } = (message, status, percent) => true;

        /// <summary>Writes the reports to the debug output and never asks to stop.</summary>
        public static ReportProgressDelegate DummyReportProgress { get; } = (message, status, percent) =>
        {
            System.Diagnostics.Debug.WriteLine($"{status} {percent}% {message}");
            return true;
        };
    }

    /// <summary>
    /// A control that shows progress reports.
    /// </summary>
    public interface IReportProgressControl
    {
        bool ReportProgress(string message, eReportStatus status, int percent = 0);

        /// <summary>Starts a new series of reports.</summary>
        void Restart();
    }
}
