/*
 * Keeps the list of routing files: .qmr files in the routing folder plus external files stored
 * newline-separated in the settings. The list is cached until RefreshList clears it. On Android,
 * stored paths are kept relative to the app root and mapped back to full paths when read.
 */
using System.Collections.Generic;
using Xamarin.Forms;
using LanraVia;
using LanraVia.Navi;

namespace BraroTec.Navi
{
	public class RoutingFiles
    {
		static List<string> _allFiles;

		public static void RefreshList()
		{
			_allFiles = null;
		}

		public static void AddExternalFile(string file)
		{
			// In Android, wenn Datei im App-Root, dann löschen wenn Pfad gemappt werden soll
			if (Device.OS == TargetPlatform.Android)
				file = LanraVia.Db.DbHelper.StripRoot(file, App.AllMyData);
			string external_files = App.Settings.RoutingExternalFiles;
			// The check is a case-insensitive search in the whole stored string, so an already
			// listed file is not added twice.
			if (external_files.ContainsCaseInvariant(file) == false)
			{
				LanraVia.HelperX.AddToString(ref external_files, "\n", file);
				App.Settings.RoutingExternalFiles = external_files;
				RefreshList();
			}
		}

		// Routingfilename in App.Settings: Die letztbenutzte Datei W/O dem ExternalFile
		public static string CurrentRoutingFileLocal
		{
			get { string s = App.Settings.RoutingFileLocal; if (Device.OS == TargetPlatform.Android) s = App.AllMyData.FilenameInData(s); return s; }
			set { string s = value; if (Device.OS == TargetPlatform.Android) s = LanraVia.Db.DbHelper.StripRoot(s, App.AllMyData); App.Settings.RoutingFileLocal = s; }
		}

		// Alle Dateinamen mit vollständigen Pfaden
		public static List<string> AllFiles
		{
			get
			{
				if (_allFiles == null)
				{
					_allFiles = App.AllMyData.GetFiles(App.AllMyData.RootFolderRouting, "*.qmr", false);
					string new_external_files = "";

					// ExternalFiles
					foreach (var sPath in App.Settings.RoutingExternalFiles.Split('\n'))
					{
						string s = sPath;
						if (Device.OS == TargetPlatform.Android)
							s = App.AllMyData.FilenameInData(sPath);
						if (App.AllMyData.GetFileExists(s) == true)
						{
							LanraVia.HelperX.AddToString(ref new_external_files, "\n", sPath);
							_allFiles.Add(s);
						}
					}
					// While the list is rebuilt, external entries whose file no longer exists are
					// dropped from the settings.
					App.Settings.RoutingExternalFiles = new_external_files;
				}
				return _allFiles;
			}
		}

		// Alle Dateinamen, wie sie in Picker erscheinen sollen
		public static List<string> AllNames
		{
			get
			{
				List<string> list = new List<string>();
				foreach (string s in AllFiles)
				{
					// Names keep the order of AllFiles, so they pair with it by index in a picker.
					list.Add(System.IO.Path.GetFileNameWithoutExtension(s));
				}
				return list;
			}
		}
	}
}
