/*
 * Factory and glue for the search portals. It maps eServer values, or their names, to
 * IOnlinePortal implementations together with the matching eSearchWhere tag. It also runs the
 * deferred download of a mark's full data: DownloadFullData checks the flag and Source set by the
 * portal, downloads, and FullDataDownloaded picks the parser by the Source host and recalculates
 * routes afterwards.
 */
using LanraVia.Qmv;
using LanraVia.Db;
using LanraVia.Localization;
using LanraVia.Portal.Geonames;
using System;
using System.Threading.Tasks;

namespace LanraVia.Portal
{
    public class OnlinePortal
    {
        /// <summary>
        /// Names in declaration order, which the string overload of CreateInstance accepts back.
        /// </summary>
        public static string[] Servers => Enum.GetNames(typeof(eServer));
        public enum eServer
        {
			easyROUTES,
			OSM_Pois,
			GPSies,
			GeoNamesOrg,
			Google,
			GooglePois,
			Wikidata,
		}

        /// <summary>
        /// Every named eServer value has a case; any other integer cast to eServer returns null
        /// with searchwhere left as Nominatim.
        /// </summary>
        public static IOnlinePortal CreateInstance(eServer server, out eSearchWhere searchwhere)
        {
            IOnlinePortal portal = null;
            searchwhere = eSearchWhere.Nominatim;
            switch (server)
            {
                case eServer.OSM_Pois:
                    portal = new OsmPoisOverpass();
                    searchwhere = eSearchWhere.OsmOverpass;
                    break;
                case eServer.GPSies:
                    portal = new GPSies();
                    searchwhere = eSearchWhere.GPSies;
                    break;
                case eServer.easyROUTES:
                    portal = new EasyRoutes();
                    searchwhere = eSearchWhere.easyROUTES;
                    break;
                case eServer.GeoNamesOrg:
                    portal = new GeoNamesOrg();
                    searchwhere = eSearchWhere.GeoNamesOrg;
                    break;
                case eServer.Google:
                    portal = new GoogleGeocode();
                    searchwhere = eSearchWhere.GoogleGeocode;
                    break;
                case eServer.GooglePois:
                    portal = new GooglePlaces();
                    searchwhere = eSearchWhere.GooglePlaces;
                    break;
                case eServer.Wikidata:
                    portal = new Wikidata();
                    searchwhere = eSearchWhere.Wikidata;
                    break;
            }
            return portal;
        }

        /// <summary>
        /// By the server's name (eServer); null for an unknown name.
        /// </summary>
        public static IOnlinePortal CreateInstance(string servername, out eSearchWhere searchwhere)
        {
            searchwhere = eSearchWhere.Nominatim;
            // searchwhere is set before the parse because an out parameter must be assigned on the
            // failure path too. Enum.TryParse also accepts numeric strings, so "2" selects GPSies.
            return Enum.TryParse(servername, out eServer server) ? CreateInstance(server, out searchwhere) : null;
        }


        /// <summary>
        /// Does nothing and returns true unless the mark is flagged for full data and has a Source.
        /// A mark with the same name and data type already in the view model is reused instead of
        /// downloaded. reportaction is called directly here, so it must not be null.
        /// </summary>
        public static async Task<bool> DownloadFullData(IMarkEx markex, ViewModel viewmodel, ReportProgressDelegate reportaction)
		{
            var result = true;
            try
            {
                if (markex.Mark.Flags == (int)eFlagUse.TrackFullDataFromSource && !string.IsNullOrEmpty(markex.Mark.Source))
                {
                    var found = viewmodel.FindFirstMark(markex.Mark.Name, markex.Datatype);
                    if (found != null)
                    {
                        markex.Mark = found;
                        markex.Viewmodel = viewmodel;
                    }
                    else
                    {
                        reportaction(AppResources.MessageDownloadFull + "\n" + markex.Mark.Name, eReportStatus.Busy, 0);
                        var download = await HelperWeb.DownloadAsyncResult(markex.Mark.Source, HelperWeb.eWhat.text);
                        if (download.IsOk)
                        {
                            markex.Viewmodel = viewmodel;
                            // The view model is assigned before parsing because the default
                            // category is set through markex.Viewmodel.
                            markex.Viewmodel.SetDefaultCategorieIfNull(markex.Mark);
                            result = await FullDataDownloaded(markex, download.ResultAsString, reportaction);
                        }
                        else
                        {
                            reportaction(download.ErrorMessage, eReportStatus.Error, 0);
                            result = false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                reportaction("DownloadFullData: " + ex.Message, eReportStatus.Error, 0);
                result = false;
            }

            return result;
        }


        public static async Task FullDataDownloaded_not_used(IMarkEx markex, string data)
        {
            if (markex.Mark.Source.ToLower().Contains("gpsies.com"))
            {
                GPSies.FullDataDownloaded(markex, data);
                markex.Mark.Source = null;
                markex.Mark.Flags = 0;
            }
            else if (markex.Mark.Source.ToLower().Contains("tourenfahrer.de"))
                await EasyRoutes.FullDataDownloaded(markex as Db.RouteEx, data);
        }

        /// <summary>
        /// Chooses the parser by a host substring of Source, in lower case. A null or empty message
        /// means success, so a Source matching neither host also counts as success without any
        /// parsing. progress may be null here.
        /// </summary>
        public static async Task<bool> FullDataDownloaded(IMarkEx markex, string data, ReportProgressDelegate progress)
        {
            string resultstr = null;
            if (markex.Mark.Source.ToLower().Contains("gpsies.com"))
            {
                resultstr = GPSies.FullDataDownloaded(markex, data);
            }
            else if (markex.Mark.Source.ToLower().Contains("tourenfahrer.de"))
                resultstr = await EasyRoutes.FullDataDownloaded(markex as Db.RouteEx, data);

            if (string.IsNullOrEmpty(resultstr))
            {
                if (markex is RouteEx route)    // a track (GPSies) has its points and needs no calculation
                    await route.CalculateAsync(progress, false);
                progress?.Invoke("", eReportStatus.Done, 0);
                return true;
            }
            else
            {
                progress?.Invoke(resultstr, eReportStatus.Error, 0);
                return false;
            }
        }
    }
}
