namespace GarviVel.Report
{
	/// <summary>
	/// The message of the last crash or failed background check, for a report.
	/// </summary>
	public static class CrashReport
	{
		public static string CrashMessage { get; set; }
	}
}
