using System;
using Xamarin.Forms;
using System.Threading.Tasks;
using LanraVia.Localization;
using System.Linq;
using System.IO;
using BraroTec.Helper;

namespace BraroTec
{
	public class HelperXF
	{
		public static Page CurrentPage
		{
			get 
			{
				// Top of the navigation stack of the main NavigationPage; if the stack is empty
				// this breaks into an attached debugger and still returns null, so callers
				// dereferencing it would throw.
				var page = Application.Current.MainPage.Navigation.NavigationStack.LastOrDefault();
				if (page == null)
					System.Diagnostics.Debugger.Break();
				return page;
			}
		}

		public static async Task Help(string title, string helptext, string wiki_chapter = null)
		{
			if (String.IsNullOrEmpty(wiki_chapter))
			{
				await CurrentPage.DisplayAlert(title, helptext, AppResources.CloseButton);
			}
			else
			{
				// DisplayAlert returns true for the accept button (Close here), so only the "Wiki"
				// button opens the wiki page for the current resource language.
				if (!await CurrentPage.DisplayAlert(title, helptext, AppResources.CloseButton, "Wiki"))
				{
					Device.OpenUri(new Uri(String.Format(LanraVia.PlatformDependant.WikiBase, AppResources.ResourceLanguage, wiki_chapter)));
				}
			}
		}

		public static void Message(string message, string title = "")
		{
			// Not awaited, so the caller continues before the alert is dismissed.
			CurrentPage.DisplayAlert(title, message, AppResources.DialogOk);
		}

		public static void Todo(string message)
		{
			Message(message, "Todo..");
		}

		public static void ShowToast(string message)
		{
			Message(message, "Toast");
		}

		public static void ShowExceptionMessage(Exception ex, bool incl_stacktrace = true, string title = "")
		{
			Message(LanraVia.HelperX.CreateExeptionMessage(ex, incl_stacktrace, title), title);
		}

		public static double ButtonSize
		{
			// iOS 45, Android 55; -1 on other platforms means no size request.
			get { return Device.OnPlatform<double>(45, 55, -1); }
		}

		public static double ButtonListSize
		{
			get { return Device.OnPlatform<double>(30, 50, -1); }
		}

		/// <summary>
		/// iOS expects a lower-case png below "buttons/" unless a folder is given; Android needs a
		/// bare lower-case file name with an extension, so any folder part is dropped. Example:
		/// "Maps/Zoom" gives "maps/zoom.png" on iOS and "zoom.png" on Android.
		/// </summary>
		public static string IconFileName(string icon)
		{
			if (Device.OS == TargetPlatform.iOS)
			{
				if (!icon.Contains("/"))
					icon = "buttons/" + icon;
				return icon.ToLower() + ".png";
			}
			else if (Device.OS == TargetPlatform.Android)
			{
				if (!icon.Contains("."))
					icon += ".png";
				if (icon.Contains("/"))
					icon = Path.GetFileName(icon);
				return icon.ToLower();
			}
			else
				return icon;
		}
	}
}
