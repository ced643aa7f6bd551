// Stand-in for Android: plays what the OS does with the app. It starts the launcher activity LanmeTra.App
// (create, start, resume), shows the screen as a console (ConsoleDisplay on Console.In/Out), hands `gps` fixes to
// the GPS device (LocationManager), `compass` headings to the compass and the back key to the activity, and on quit
// pauses and destroys it.
// `photo` pictures go to the camera app (CameraApp); `open FILE` hands the file to the running activity as a view
// intent with the file's address (OnNewIntent), as another app opening it with this one does.
// Settings (environment variables): LANMETRA_DATA, the app's data folder (default: a folder under the temp
// folder); LANRAVIA_WEBSERVICES, the address of the web services stand-in (stubs/WebServices).
using System;
using Android.Content;
using Android.Locations;
using Xamarin.Forms.Platform.Android;

namespace AndroidHost
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			Console.WriteLine($"[android] data folder: {Context.DataFolder}");
			Console.WriteLine("[android] web services: " + (Environment.GetEnvironmentVariable("LANRAVIA_WEBSERVICES") ?? "(not set)"));

			LanmeTra.App activity = null;
			var display = new ConsoleDisplay(Console.In, Console.Out)
			{
				Echo = Console.IsInputRedirected,
				Gps = (latitude, longitude, altitude, satellites) => LocationManager.Device.DeliverFix(latitude, longitude, altitude, satellites),
				Compass = heading => Xamarin.Essentials.Compass.DeliverReading(heading),
				Photo = file => Android.Provider.CameraApp.Device.Answer(file),
				Open = file => activity.PerformNewIntent(new Intent(Intent.ActionView, Android.Net.Uri.FromFile(new Java.IO.File(file)))),
				Back = () => activity.OnBackPressed(),
				Quit = () => activity.PerformFinish()
			};
			display.Run(() => activity = StartActivity());
			return 0;
		}

		/// <summary>What Android does at the launcher tap: creates the activity and runs create, start, resume (on the main thread).</summary>
		public static LanmeTra.App StartActivity()
		{
			var activity = new LanmeTra.App();
			activity.PerformStart(new Intent(Intent.ActionMain), null);
			return activity;
		}
	}
}
