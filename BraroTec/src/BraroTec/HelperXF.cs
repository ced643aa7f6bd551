using System;
using Xamarin.Forms;
using System.Threading.Tasks;
using LanraVia.Localization;
using System.Linq;
using System.IO;
using System.Reflection;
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

		/// <summary>
		/// Yes/No question on the current page; true for Yes.
		/// </summary>
		public static Task<bool> AskYeyNo(string message, string title = "")
		{
			return CurrentPage.DisplayAlert(title, message, AppResources.DialogYes, AppResources.DialogNo);
		}

		/// <summary>
		/// Opens the address in the device's browser (or the app that handles it).
		/// </summary>
		public static Task OpenUrl(string url)
		{
			Device.OpenUri(new Uri(url));
			return Task.CompletedTask;
		}

		/// <summary>
		/// Starts an e-mail to be addressed by the user, through the platform.
		/// </summary>
		public static void CreateEmail(string subject, string body)
		{
			App.HelperOS.CreateEmail(string.Empty, subject, body, null, null);
		}

		/// <summary>
		/// Background of lists and panels that follows the light or dark app theme.
		/// </summary>
		public static Color AppthemeBackcolor
		{
			get { return Application.Current?.RequestedTheme == OSAppTheme.Dark ? Color.Black : Color.White; }
		}

		/// <summary>
		/// On iPhones with a notch the page keeps out of the unsafe screen edges; elsewhere nothing changes.
		/// </summary>
		public static void NewIphonesUseSafeArea(Page page, bool use)
		{
			Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetUseSafeArea(page.On<Xamarin.Forms.PlatformConfiguration.iOS>(), use);
		}

		// Icons are embedded resources: the app's own below BraroTec/Resources/Icons, the OEM's below
		// BelviVo/Oem/Icons, the core library's below LanraVia/Icons. Art missing from the build is
		// shown as the blank placeholder BraroTec.Resources.blank.png.
		static readonly Assembly OwnAssembly = typeof(HelperXF).Assembly;
		static readonly Assembly LanraviaAssembly = typeof(LanraVia.HelperX).Assembly;
		const string Placeholder = "BraroTec.Resources.blank.png";

		/// <summary>
		/// An icon of the app, e.g. "info" (BraroTec.Resources.Icons.info.png).
		/// </summary>
		public static ImageSource ImageSourceFromResource(string name)
		{
			return FromResource(OwnAssembly, "BraroTec.Resources.Icons.", name);
		}

		/// <summary>
		/// An icon of the OEM edition, e.g. "maps" (BelviVo.Oem.Icons.maps.png).
		/// </summary>
		public static ImageSource ImageSourceFromGarrarelResource(string name)
		{
			return FromResource(OwnAssembly, "BelviVo.Oem.Icons.", name);
		}

		/// <summary>
		/// An icon of the core library: a full resource name ("LanraVia.Icons.Standard.x.png") or a
		/// name below LanraVia.Icons ("navi.navdir_grey", "navi/u_turn", a mark symbol).
		/// </summary>
		public static ImageSource ImageSourceFromLanraviaResource(string name)
		{
			return FromResource(LanraviaAssembly, "LanraVia.Icons.", name);
		}

		/// <summary>
		/// An image given as base64 text (as mark symbols may be stored).
		/// </summary>
		public static ImageSource ImageSourceFromBase64(string base64)
		{
			var bytes = Convert.FromBase64String(base64);
			return ImageSource.FromStream(() => new MemoryStream(bytes));
		}

		/// <summary>
		/// The full name of one of the app's embedded resources from a short name ("info",
		/// "Icons/info.png"); null when there is none.
		/// </summary>
		public static string FindResourceName(string name)
		{
			return ResourceName(OwnAssembly, "BraroTec.Resources.", name);
		}

		static ImageSource FromResource(Assembly assembly, string folder, string name)
		{
			var resource = string.IsNullOrEmpty(name) ? null : ResourceName(assembly, folder, name);
			if (resource == null)
				return ImageSource.FromResource(Placeholder, OwnAssembly);
			return ImageSource.FromResource(resource, assembly);
		}

		/// <summary>
		/// Tries the name as given, below the folder, and as the end of any resource name; "/" counts
		/// as "." and ".png" is added when the name has no image extension.
		/// </summary>
		static string ResourceName(Assembly assembly, string folder, string name)
		{
			var n = name.Replace('/', '.').Replace('\\', '.');
			var ext = Path.GetExtension(n).ToLowerInvariant();
			if (ext != ".png" && ext != ".jpg" && ext != ".jpeg" && ext != ".gif" && ext != ".svg")
				n += ".png";
			var names = assembly.GetManifestResourceNames();
			return names.FirstOrDefault(r => r.Equals(n, StringComparison.OrdinalIgnoreCase))
				?? names.FirstOrDefault(r => r.Equals(folder + n, StringComparison.OrdinalIgnoreCase))
				?? names.FirstOrDefault(r => r.EndsWith("." + n, StringComparison.OrdinalIgnoreCase));
		}
	}
}
