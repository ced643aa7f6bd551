// Stand-in for Xamarin.Forms.Platform.Android's FormsAppCompatActivity: the Android activity that hosts a
// Xamarin.Forms application (LoadApplication) and passes the activity's lifecycle on to it.
using Xamarin.Forms;

namespace Xamarin.Forms.Platform.Android
{
	public class FormsAppCompatActivity : global::Android.App.Activity
	{
		bool _started;
		bool _paused;

		/// <summary>The application LoadApplication handed over; the console display shows its MainPage.</summary>
		public Application LoadedApplication { get; private set; }

		/// <summary>Makes the application the current one; it starts now when the activity runs already.</summary>
		protected void LoadApplication(Application application)
		{
			LoadedApplication = application;
			Application.Current = application;
			if (_started)
				application.SendStart();
		}

		protected override void OnStart()
		{
			base.OnStart();
			if (!_started)
			{
				_started = true;
				LoadedApplication?.SendStart();
			}
		}

		protected override void OnResume()
		{
			base.OnResume();
			// Only a return from the background resumes the application.
			if (_paused)
			{
				_paused = false;
				LoadedApplication?.SendResume();
			}
		}

		protected override void OnPause()
		{
			base.OnPause();
			_paused = true;
			LoadedApplication?.SendSleep();
		}
	}
}
