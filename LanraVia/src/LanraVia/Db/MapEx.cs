/*
 * Wraps a MapItem as an IMarkEx so maps can be listed, saved and used as POI layers. Geometry
 * comes from the map's area, with the start point at its centre. Save stores the map through the
 * view model after calling RefrehCaliXml, but only when the map has a category and is not
 * internal. The POI region keeps the visible POI category keys in the map's vector-map settings.
 * SetCatVisible edits that key set and saves at once, and VisiblePoiCategories filters the POI
 * source's categories against it.
 */
using Newtonsoft.Json;
using LanraVia.Geo;
using LanraVia.Maps;
using LanraVia.Pois;
using LanraVia.Qmv;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace LanraVia.Db
{
    public class MapEx : IMarkEx, IComparable
    {
        #region Properties

        public IMark Mark { get; set; }
        public ViewModel Viewmodel { get; set; }

        public bool IsReadOnly
        {
            get
            {
                if (Viewmodel == null)
                    return false;
                return Viewmodel.IsReadOnly;
            }
        }

        public EnumsConsts.eDatatypes Datatype
        {
            get { return EnumsConsts.eDatatypes.Map; }
        }

        public LanraVia.Geo.Segments Track
        {
            get
            {
                return new Segments();
            }
            set
            {
            }
        }

        public LocationArea BoundingBox
        {
            get
            {
                // Area reported by the MapItem; Startpoint is its centre.
                return (Mark as MapItem).Area();
            }
        }
        public Coordinate Startpoint
        {
            get
            {
                return BoundingBox.Center;
            }
        }

        public VectorMap VectorMap { get; set; }
        public bool Hidden { get; set; }
        public string Name2 { get; set; }
        public bool NeedRecalc { get; set; }
        public long ID { get; set; }
        #endregion

        #region Constructor

        public MapEx(MapItem map, ViewModel viewmodel)
        {
            Viewmodel = viewmodel;
            Mark = map;
        }
        #endregion

        #region Interface Implentation
        /// <summary>
        /// Returns early without a view model, for marks with IdCat 0, and for internal maps;
        /// full_save is not used.
        /// </summary>
        public async Task Save(bool full_save)
        {
            if (Viewmodel == null || Mark.IdCat == 0)
            {
                return;
            }
            var mi = Mark as MapItem;
            if (mi.IsInternalMap)
                return;

            mi.RefrehCaliXml();

            Viewmodel.SaveMark(Mark);
        }
        #endregion

        #region IMarkDbEx Interface

        public LocationVector Vector { get; set; }

        public void SetVectorStart(Coordinate coo)
        {
            // Replaces the vector with one built from two nulls; coo is not used.
            Vector = new LocationVector(null, null);
        }

        public bool AddRatingToString { get; set; }
        /// <summary>
        /// With AddRatingToString set and a rating above 0, the rating text and a space come before
        /// the name; otherwise only the name is returned.
        /// </summary>
        public override string ToString()
        {
            return (AddRatingToString && Mark.Rating > 0 ? Ratings.RatingToString(Mark.Rating) + " " : "") + Mark.Name;
        }

        /// <summary>
        /// obj must be a MapEx, because it is cast directly to that type.
        /// </summary>
        public int CompareTo(object obj)
        {
            return Mark.Name.CompareTo((obj as MapEx).Mark.Name);
        }


        public IMarkEx Clone
        {
            get
            {
                return new MapEx(Mark.Clone as MapItem, Viewmodel);
            }
        }

        public MouseHit MouseHit { get; set; }
        #endregion

        #region POIS
        public bool ShowCalpoints { get; set; }

        /// <summary>
        /// True when GetLegend returns a file path or a help reference.
        /// </summary>
        public bool HasLegend
        {
            get
            {
                string proposedname;
                bool w;
                return !string.IsNullOrEmpty(GetLegend(out proposedname, out w));
            }
        }

        /// <summary>
        /// For offline maps, looks next to the map file for the file name plus ".legend", then for
        /// legend.bm, and returns the first one that exists, or null. proposedname holds the
        /// .legend candidate even when that file does not exist. Path errors end in null. For other
        /// maps, a few known layer names map to help references, with iswiki set; any other name
        /// gives an empty string.
        /// </summary>
        public string GetLegend(out string proposedname, out bool iswiki)
        {
            proposedname = "";
            iswiki = false;
            var mi = Mark as MapItem;
            if (mi.IsOfflineMap)
            {//get existing legend file
                try
                {
                    var folder = System.IO.Path.GetDirectoryName(mi.Url);
                    // Maps the folder of the Url to a real path before probing for files.
                    folder = Files.Rootfolder.ToRealPath(folder);
                    var filename = System.IO.Path.GetFileName(mi.Url) + ".legend";
                    proposedname = System.IO.Path.Combine(folder, filename);
                    if (System.IO.File.Exists(proposedname))
                        return proposedname;
                    else
                    {
                        var filename2 = System.IO.Path.Combine(folder, "legend.bm");
                        if (System.IO.File.Exists(filename2))
                            return filename2;
                    }                    
                }
                catch(Exception)
                {
                    // Invalid legend
                }                
            }
            else
            {
                var help = "";
                switch (Mark.Name)
                {
                    case "OpenStreetMap Pois":
                        help = "32_mapwindow:38_onlinelayer#openstreetmap_pois";
                        break;
                    case "TOURENFAHRER Pois":
                        help = "32_mapwindow:38_onlinelayer#tourenfahrer_pois";
                        break;
                    case "Bing Verkehr":
                    case "Bing Traffic":
                        help = "32_mapwindow:38_onlinelayer#bing_verkehr";
                        break;
                }
                iswiki = !string.IsNullOrEmpty(help);
                return help;
            }
            return null;
        }

        public IAllDatatabases AllMyDbs { get; set; }

        public IPoiSource PoiSource { get; set; }
        public List<Portal.Category> VisiblePoiCategories
        {
            get
            {
                // Keeps only categories that GetCatVisible accepts; a null source or a null
                // category list gives an empty list.
                var pcl = PoiSource?.PoiCategories?.Where(c => GetCatVisible(c))?.ToList() ?? new List<Portal.Category>();
                // If the "all" group is visible, use only this group
                var z = pcl.Find(c => c.Key == (PoiGroup.All).ToString());
                if (z != null)
                    return new List<Portal.Category> { z };
                return pcl;
            }
        }

        /// <summary>
        /// Categories flagged IsQVWP are always visible; all others depend on the stored key list.
        /// </summary>
        public bool GetCatVisible(Portal.Category cat)
        {
            if (cat.IsQVWP)
                return true;
            return (Mark as MapItem).Vecmapsettings.VisiblePoiCategories.Contains(cat.Key);
        }

        /// <summary>
        /// Adds or removes the key only when the set really changes, writes the settings back to
        /// the MapItem and saves. Because the method is async void, callers cannot await the save.
        /// </summary>
        public async void SetCatVisible(Portal.Category cat, bool visible)
        {
            var s = (Mark as MapItem).Vecmapsettings;
            if (visible && !s.VisiblePoiCategories.Contains(cat.Key))
            {
                s.VisiblePoiCategories.Add(cat.Key);
            }
            else if (!visible && s.VisiblePoiCategories.Contains(cat.Key))
            {
                s.VisiblePoiCategories.Remove(cat.Key);
            }
            (Mark as MapItem).Vecmapsettings = s;
            await this.Save(false);
        }



        #endregion
    }
}
