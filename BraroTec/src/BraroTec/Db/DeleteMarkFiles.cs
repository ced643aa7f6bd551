/*
 * Gathers the files that belong to a mark as it is deleted, then asks the user once whether to
 * delete them too. DeleteMark removes the mark through its view model and, for maps, queues the
 * map file and its tile cache. DeleteFiles shows the queued files with their sizes and deletes
 * them on confirmation. It collects each failure into one message and refreshes the routing file
 * list.
 */
using LanraVia;
using LanraVia.Db;
using LanraVia.Localization;
using System.Collections.Generic;
using Xamarin.Forms;

namespace BraroTec.Db
{
    public class DeleteMarkFiles
    {
        /// <summary>
        /// Paths queued by AddFile; set to null after a confirmed deletion run.
        /// </summary>
        List<string> files = new List<string>();
        /// <summary>
        /// One line per queued file, the size in kB and then the path without the data root, shown
        /// in the confirmation dialog.
        /// </summary>
        string files_summary = string.Empty;

        public void DeleteMark(IMarkEx markex)
        {
            if (markex.Datatype == EnumsConsts.eDatatypes.Map)
            {
                MapItem map = (MapItem) markex.Mark;
                string filename = App.AllMyData.FilenameInData(map.Url);
                AddFile(filename);
                long sizeCache;
                string mbtiles = App.AllMyData.GetMapCacheName(map.Name, out sizeCache);
                AddFile(mbtiles);
            }
            markex.Viewmodel.DeleteItem(markex.Mark);
        }

        public async System.Threading.Tasks.Task DeleteFiles(bool ask, Page page)
        {
            if (files != null && files.Count > 0)
            {
                string t = "To to free up disk-space, delete map-files too ?\n\n" + files_summary;
                bool ok = await page.DisplayAlert("", t, AppResources.DialogYes, AppResources.DialogNo);
                if (ok)
                {
                    string errors = null;
                    foreach( string f in files)
                    {
                        try
                        {
                            App.AllMyData.DeleteFile(f);
                        }
                        catch( System.Exception ex )
                        {
                            // A failing file does not stop the loop; its message is appended after
                            // a blank line, so every error is reported together at the end.
                            HelperX.AddToString(ref errors, System.Environment.NewLine + System.Environment.NewLine, ex.Message);
                        }
                    }
                    if (!string.IsNullOrEmpty(errors)) HelperXF.Message(errors);
                    Navi.RoutingFiles.RefreshList();
                    files = null;
                }
            }
        }

        /// <summary>
        /// Deletes one file (e.g. a routing file) after asking, as DeleteFiles does.
        /// </summary>
        public System.Threading.Tasks.Task DeleteFile(bool ask, Page page, string file)
        {
            AddFile(file);
            return DeleteFiles(ask, page);
        }

        private void AddFile(string file)
        {
            if (string.IsNullOrEmpty(file)) return;
            long fl = App.AllMyData.GetFileSize(file);
            // A size below -1 is never returned here; a size of -1 keeps the file out of both the
            // queue and the summary.
            if (fl > -1)
            {
                HelperX.AddToString(ref files_summary, System.Environment.NewLine, LanraVia.Geo.Units.FormatSizeMem(fl, LanraVia.Geo.Units.eSizeUnit.kByte) + "   " + DbHelper.StripRoot(file, App.AllMyData));
                files.Add(file);
            }
        }

    }
}
