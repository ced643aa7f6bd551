/*
 * Holds the app's localized resources and static helpers: SetLanguage switches the resource
 * culture, LocalizeEnum builds a resource key from an enum and looks it up, and three lazily built
 * lists give supported culture codes, flag resource names and display names, all from one
 * semicolon-separated resource string.
 */
using System;
using System.Linq;

using LanraVia.Localization;

namespace LanraVia.Localization
{
	public class LocalizedStrings
	{
		private static readonly AppResources _localizedResources = new AppResources();
		/// <summary>
		/// Read only when a culture list is first built, so changing it afterwards leaves the
		/// cached lists unchanged.
		/// </summary>
		public static bool AllCulturesAdmin { get; set; } = false;
		public static bool IsGerman => AppResources.ResourceLanguage == "de";

		public static void SetLanguage(string culture)
		{
			// Only "de" and "en" change the culture, in any letter case; any other value keeps the
			// current culture.
			switch (culture.ToLower())
			{
				case "de":
					AppResources.Culture = new System.Globalization.CultureInfo("de");
					break;

				case "en":
					AppResources.Culture = new System.Globalization.CultureInfo("en");
					break;

				default:
					break;
			}
		}

		public AppResources LocalizedResources { get { return _localizedResources; } }

		public static string LocalizeEnum(Enum value)
		{
			var type = value.GetType();

			if (type.Name == nameof(Geo.Units.eCoordinatesystem))
				return value.ToString();

			// Example: an enum type eColor with value Red is looked up as "enum_eColor_Red"; with
			// no resource entry the result is "Red  -".
			var completenametoLocalize = "enum_" + type.Name + "_" + value.ToString();
			string localized = AppResources.ResourceManager.GetString(completenametoLocalize, AppResources.Culture);

			if (!string.IsNullOrEmpty(localized))
				return localized;

			return value.ToString() + "  -";
		}

		private static System.Collections.Generic.List<string> _allCultures;

		private static System.Collections.Generic.List<string> _allCultureFlags;

		private static System.Collections.Generic.List<string> _allCultureNames;

		public static System.Collections.Generic.List<string> AllSupportedCultures
		{
			get
			{
				if (_allCultures == null)
				{
					// Each ';' entry contributes its text before the first ','; e.g.
					// "de,Deutsch;en,English" gives de and en, and only the first two entries are
					// kept unless AllCulturesAdmin is set.
					_allCultures = AppResources.AllCultures.Split(';').Select(c => c.Split(',').First()).Take(AllCulturesAdmin ? 99 : 2).ToList();
				}

				return _allCultures;
			}
		}

		public static System.Collections.Generic.List<string> AllSupportedCultureFlagResources
		{
			get
			{
				if (_allCultureFlags == null)
				{
					_allCultureFlags = AllSupportedCultures.Select(c => string.Format("flag32{0}",c)).ToList();
				}

				return _allCultureFlags;
			}
		}

		public static System.Collections.Generic.List<string> AllSupportedCulturesNames
		{
			get
			{
				if (_allCultureNames == null)
				{
					// Same entries as AllSupportedCultures, but each contributes its text after
					// the last ','.
					_allCultureNames = AppResources.AllCultures.Split(';').Select(c => c.Split(',').Last()).Take(AllCulturesAdmin ? 99 : 2).ToList();
				}

				return _allCultureNames;
			}
		}
	}
}
