/*
 * Writes a route's relevant waypoints as pipe-separated ITN lines and reads such lines back into a
 * route. In both directions coordinates are integers scaled by 100000, with longitude before
 * latitude.
 */
using LanraVia.Db;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace LanraVia.Xml
{
    /// <summary>
    /// Write Tomtom ITN file with simple waypoints list
    /// </summary>
    public class TomTomManager
    {
        string _error;
        Exception _ex;

        List<IMarkEx> _marks = new List<IMarkEx>();

        #region Export itn

        /// <summary>
        /// Each line is lon|lat|name|flag|, with flag 2 on the last line and 0 on the others. For
        /// example, lon 13.405 and lat 52.52 give 1340500|5252000|name|0|. The last line has no
        /// newline, and disposing the writer closes the caller's stream.
        /// </summary>
        public int ExportItn(Stream filestream, IMarkEx marks)
        {
            int ret = 0;
            try
            {
                RouteEx route = marks as RouteEx;
                using (var writer = new StreamWriter(filestream))
                {
                    var relrwps = route.RWPs.Where(r => (r.IsRelevant)).ToList();
                    for (int i = 0; i < relrwps.Count; i++)
                    {
                        var rwp = relrwps[i];
                        string line = string.Format("{0}|{1}|{2}|{3}|", (rwp.Lon * 100000).ToString("0"), (rwp.Lat * 100000).ToString("0"), rwp.Name.Filter_09azAZ(excludeblank: false), i == relrwps.Count - 1 ? "2" : "0");
                        if (i < relrwps.Count - 1)
                        {
                            writer.WriteLine(line);
                        }
                        else
                        {
                            writer.Write(line);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return ret;
        }
        #endregion

        #region Read itn

        /// <summary>
        /// All marks
        /// </summary>
        public List<IMarkEx> Marks => _marks;

        /// <summary>
        /// Error message
        /// </summary>
        public string Error => _error;

        /// <summary>
        /// A line needs more than four '|'-separated parts, and the trailing '|' written by
        /// ExportItn supplies the fifth. Coordinates are divided back by 100000, so 1340500 becomes
        /// 13.405. The offroad profile is computed once, after all waypoints are added and before
        /// the route joins Marks.
        /// </summary>
        public async Task ReadItn(Stream filestream, string filename)
        {
            if (filestream == null) return;
            const float factorf=100000f;
            Route route = new Route { Name = Path.GetFileNameWithoutExtension(filename) };
            var rtx = new RouteEx(route, null);
            var lines = filestream.ReadLinesStream().ToList();
            foreach (var line in lines)
            {
                var words = line.Split('|');
                if (words.Length > 4)
                {
                    var rwp = new RouteWaypoint() { Name = words[2], Lat = float.Parse(words[1]) / factorf, Lon = float.Parse(words[0]) / factorf };
                    rtx.AddRouteWp(rwp, true);
                }
            }
            await rtx.ApplyAndCalcOffroadProfile();
            _marks.Add(rtx);
        }
        #endregion
    }
}
