using System.Collections.Generic;
using System.Linq;

namespace LanraVia.Db
{
    /// <summary>
    /// The app's clipboard for marks: copy or cut from a category, paste into a category (of the
    /// same or another database) or, for waypoints, into a route.
    /// </summary>
    public static class CopyPaste
    {
        static ViewModel _sourceDb;
        static bool _cut;

        /// <summary>
        /// The marks on the clipboard, with their points.
        /// </summary>
        public static List<IMarkEx> MarksInClip { get; private set; } = new List<IMarkEx>();

        /// <summary>
        /// Empties the clipboard for a new copy (cut: the marks leave the source when pasted).
        /// </summary>
        public static void InitCopy(ViewModel sourcedb, Categorie sourcecat, bool cut)
        {
            _sourceDb = sourcedb;
            _cut = cut;
            MarksInClip = new List<IMarkEx>();
        }

        /// <summary>
        /// Puts a copy of the mark with its points on the clipboard (ids kept, to find the original).
        /// </summary>
        public static void AddToClip(IMark mark)
        {
            var markex = DbHelper.NewMarkEx(mark, _sourceDb);
            if (markex != null) MarksInClip.Add(markex.FullCloneWithPoints());
        }

        /// <summary>
        /// Whether the clipboard holds marks that go into a destination of this type: marks of the
        /// same type, or waypoints and route points into a route.
        /// </summary>
        public static bool CanPaste(EnumsConsts.eDatatypes destination)
        {
            if (MarksInClip.Count == 0) return false;
            if (destination == EnumsConsts.eDatatypes.Route)
                return MarksInClip.All(m => m.Datatype == EnumsConsts.eDatatypes.Route || m.Datatype == EnumsConsts.eDatatypes.Waypoint || m.Datatype == EnumsConsts.eDatatypes.RouteWP);
            return MarksInClip.All(m => m.Datatype == destination);
        }

        /// <summary>
        /// Saves new copies of the clipboard marks into a category of their type; after a cut the originals are
        /// deleted and the clipboard is emptied. Returns the new ids, or null with a message when
        /// nothing can be pasted there.
        /// </summary>
        public static List<int> Paste(ViewModel destdb, Categorie destcat, out string messages)
        {
            messages = string.Empty;
            if (MarksInClip.Count == 0 || destdb == null || destcat == null)
            {
                messages = Localization.AppResources.TextEmpty;
                return null;
            }
            if (destdb.IsReadOnly)
            {
                messages = destdb.Name + ": read only";
                return null;
            }
            if (MarksInClip.Any(m => m.Datatype != destcat.Datatype))
            {
                messages = DbHelper.CountRecords(MarksInClip[0].Datatype, MarksInClip.Count) + " \u2192 " + DbHelper.DatatypesToString(destcat.Datatype) + "?";
                return null;
            }

            var ids = new List<int>();
            foreach (var clip in MarksInClip)
            {
                var copy = clip.FullCloneWithPoints();
                var original = clip.Mark;
                copy.Mark.Id = 0;
                copy.Mark.IdCat = destcat.Id;
                copy.Viewmodel = destdb;
                copy.Save(true).GetAwaiter().GetResult();
                ids.Add(copy.Mark.Id);
                if (_cut && _sourceDb != null && !_sourceDb.IsReadOnly) _sourceDb.DeleteItem(original);
            }
            if (_cut) MarksInClip = new List<IMarkEx>();
            return ids;
        }
    }
}
