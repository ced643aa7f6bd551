/*
 * Links the app to a map shop's REST file list: a server descriptor gets its Url built from
 * UrlBase1 and the user's credentials, QvFiles fetches the list from that Url, and the entries are
 * then matched by module id. SetAuthentification must run before GetFiles, because GetFiles reads
 * the Url it writes. MyZallaViaMapsServer is one shared static object, so each check overwrites
 * its Url for every other caller. ModifyFileList rewrites a user's list against the server's own
 * FileList and updates the shared LastError flag.
 */
using LanraVia.Localization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
namespace LanraVia.Packages
{
    public static class ZallaViaCommercialMaps
    {
		/// <summary>
		/// Written only by ModifyFileList: true when the name of the list it last processed
		/// contains "ERROR".
		/// </summary>
		public static bool LastError = false;
		/// <summary>
		/// Status that ModifyFileList gives to entries not reported as "payed"; their Url is
		/// cleared at the same time.
		/// </summary>
		public static string STATUSORDERED = "ordered";
		private static readonly string ApiKey = "YOUR_SHOP_API_KEY";
        /// <summary>
        /// UrlBase1 is a format template with three slots, filled by SetAuthentification in the
        /// order api key, user name, password; UrlBase2 is the prefix that ModifyFileList puts in
        /// front of the Url of each paid file.
        /// </summary>
        public static QvFiles.Server MyZallaViaMapsServer = new QvFiles.Server()
        {
            Name = AppResources.ZallaViaMyMaps,
            Type = QvFiles.Server.Types.MyZallaViaMaps,
            UrlBase1 = "https://mapshop.example/rest?apikey={0}&email={1}&password={2}",
            UrlBase2 = "https://files.mapshop.example/qmp/",
        };
        /// <summary>
        /// Same URLs as MyZallaViaMapsServer but a different Type, so ModifyFileList leaves lists
        /// from this server unchanged.
        /// </summary>
        public static QvFiles.Server GarrarelShopMapsServer = new QvFiles.Server()
        {
            Name = AppResources.ZallaViaMyMaps,
            Type = QvFiles.Server.Types.GarrarelShopMaps,
            UrlBase1 = "https://mapshop.example/rest?apikey={0}&email={1}&password={2}",
            UrlBase2 = "https://files.mapshop.example/qmp/",
        };

        // additionally to MyMaps, downloadable maps may be found here
        public static QvFiles.Server DownloadableMaps = new QvFiles.Server()
        {
            Name = "",
            Url = MyZallaViaMapsServer.UrlBase2 + "downloadableqvshopmaps.xml"
        };

        /// <summary>
        /// Returns null when the list could not be fetched, otherwise a list of every online file
        /// whose ModuleID equals moduleid, which may be empty; the callback passed to GetFiles
        /// returns true for every call.
        /// </summary>
        public static async Task<List<QvFiles.File>> OnlineCheckModule(string moduleid, LanraVia.User.Authentification user)
        {            
            var server = MyZallaViaMapsServer;
            server.SetAuthentification( user);

            var qvFiles = new QvFiles();
            var onlinelist = await qvFiles.GetFiles(server, (s, p, i) => true);

            if (onlinelist == null)
                return null;

            var current = onlinelist.Files.Where(f => f.ModuleID == moduleid);
            if (current != null)
            {
                return current.ToList();
            }
            else
                return new List<QvFiles.File>();
        }

        /// <summary>
        /// Same fetch as OnlineCheckModule, but it reports only whether at least one entry has the
        /// module id; a failed fetch also gives false.
        /// </summary>
        public static async Task<bool> OnlineCheckMap(string moduleid, LanraVia.User.Authentification user)
        {
            var server = MyZallaViaMapsServer;
            server.SetAuthentification(user);

            var qvFiles = new QvFiles();
            var onlinelist = await qvFiles.GetFiles(server, (s, p, i) => true);

            if (onlinelist == null)
                return false;

            var current = onlinelist.Files.Find(f => f.ModuleID == moduleid);
            if (current == null)
                return false;

            return true;
        }        

        /// <summary>
        /// Fills the three slots of UrlBase1 with ApiKey, user name and password and stores the
        /// result as the server's Url; for the template above, user "a@b" with password "x" gives
        /// "...&amp;email=a@b&amp;password=x".
        /// </summary>
        public static void SetAuthentification(this QvFiles.Server server, LanraVia.User.Authentification user)
        {
            var url = string.Format(server.UrlBase1, ApiKey, user.Username, user.Password);
            server.Url = url;
        }
        /// <summary>
        /// Variant that sends the password Base64-encoded as pw2; the parameter is renamed in the
        /// template before string.Format fills the slots.
        /// </summary>
        public static void SetAuthentification64(this QvFiles.Server server, LanraVia.User.Authentification user)
        {
            var urlbase1b64 = server.UrlBase1.Replace("&password=", "&pw2="); // change password= to pw2=
            var password64 = user.Password.Base64Encode();
            var url = string.Format(urlbase1b64, ApiKey, user.Username, password64);
            server.Url = url;
        }

        /// <summary>
        /// Acts only for a MyZallaViaMaps server and a non-null list, and needs server.FileList to
        /// be loaded. Each user entry is replaced by the server's entry with the same ModuleID, and
        /// user entries without such a match are dropped. The server's entry objects are changed in
        /// place, so server.FileList shows the same edits.
        /// </summary>
        public static void ModifyFileList(this QvFiles.Server server, QvFiles.FileList filelist)
        {
            if (server.Type == QvFiles.Server.Types.MyZallaViaMaps && filelist != null)
            {
                var correctedfiles = new List<QvFiles.File>();
                foreach (var f in filelist.Files)
                {
                    var official = server.FileList.Files.Find(o => o.ModuleID == f.ModuleID);
                    if (official != null)
                    {
                        if (f.Status == "payed")
                        {
                            // The prefix check keeps the Url from getting UrlBase2 twice when the
                            // same server entry has already been prefixed.
                            if (!official.Url.StartsWith(server.UrlBase2))
                                official.Url = server.UrlBase2 + official.Url;
                        }
                        else
                        {
                            official.Status = STATUSORDERED;
                            official.Url = "";
                        }
                        // For example, module "A1" with info "Alps" becomes "A1, Alps".
                        official.Info = official.ModuleID + ", " + official.Info;
                        correctedfiles.Add(official);
                    }
                }
                // The new list keeps the order of the user's list.
                filelist.Files = correctedfiles;

                // set user-Info
                if (filelist.Files.Count > 0)
                    filelist.Info = string.Format(AppResources.ZallaViaResults, filelist.Name);
                else
                    filelist.Info = filelist.Name;

                LastError = filelist.Name.Contains("ERROR");
            }
        }

    }
}
