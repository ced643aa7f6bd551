/*
 * Shows exactly one tab, chosen from the arguments: export for marks, import for a given file,
 * whole-database export, or a platform-specific import page.
 */
using Xamarin.Forms;
using System.Collections.Generic;
using LanraVia.Db;
using LanraVia.Localization;
using LanraVia.Live.Cloud;
using LanraVia.Live.Ftp;

namespace BraroTec.Db
{
    public class FilesPage : TabbedPage
    {
        public FilesPage(ViewModel viewmodel, Categorie cat, List<IMark> marks, string filetoimport = null)
        {
            Title = AppResources.FilesPageTitle;

            // Non-empty marks take precedence over a file to import.
            if (marks != null && marks.Count > 0)
            {
                Children.Add(new FilesExportPage(viewmodel, cat, marks));
            }
            else if (!string.IsNullOrEmpty(filetoimport))
            {
                Children.Add(new ImportFilePage(filetoimport));
            }
            else if (marks == null && cat == null)
            {
                Children.Add(new FilesExportPage(viewmodel, cat, marks));
            }
            else
            {
                if (Device.OS == TargetPlatform.iOS)
                    Children.Add(new FilesFtpServerPage(viewmodel, cat));
                else
                    Children.Add(new FilesImportSelectPage(viewmodel, cat));
            }
        }

        /// <summary>
        /// For example, viewmodel "Trips" with category "Hikes" gives "Import in Trips/Hikes (" +
        /// DatatypesToString(cat.Datatype) + ")". Without a category, only the database name
        /// follows "Import in ".
        /// </summary>
        public static string GetDestInfo(ViewModel viewmodel, Categorie cat)
        {
            if (viewmodel == null)
                return "Import " + AppResources.MessageNewDatabase;

            return "Import in " + viewmodel.Name + (cat != null ? "/" + cat.Name + " (" + DbHelper.DatatypesToString(cat.Datatype) + ")" : "");
        }
    }
}
