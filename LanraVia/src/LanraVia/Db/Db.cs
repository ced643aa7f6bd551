/*
 * Holds data-layer helpers for marks. Sorting maps a sort mode to a menu label, parses the mode
 * back from a label, builds an SQL ORDER BY clause and sorts lists in memory. HelperSql rewrites
 * SQL text: it adds a deleted filter, a Modified timestamp parameter or LIKE parameters, and it
 * edits the positional args array to match. The ? placeholders must therefore stay in the same
 * order as the args these helpers produce. The style classes hold mark appearance, with extra
 * styles created the first time they are asked for. UID addresses a mark by path, datatype and
 * ids; ToString writes it as a pipe-separated string, Create(string) reads one back, and Parent
 * and IsChildOf walk the hierarchy built from the same fields.
 */
using Newtonsoft.Json;
using LanraVia.Files;
using LanraVia.Geo;
using LanraVia.Localization;
using LanraVia.Navi.Profiles;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;



namespace LanraVia.Db
{
    /// <summary>
    /// Keeps each sort mode's menu label, its SQL clause and its in-memory ordering together, so a
    /// label picked in a menu can be turned back into a mode and then into a query or a sorted
    /// list.
    /// </summary>
    public class Sorting
    {

        /// <summary>
        /// None is the zero value; GetSortedList matches it by comparing against 0.
        /// </summary>
        public enum Mode
        {
            None,
            NameAZ,
            NameZA,
            TimeNewest,
            TimerOldest,
            DistanceToMe,
            Position,
            Rating,
            DistanceToMapCenter
        }

        /// <summary>
        /// Builds the menu text for one mode and marks it with a checkmark when it is the mode
        /// currently in use.
        /// </summary>
        public static string ModeLabel(Mode mode, Mode current)
        {
            // Position and None have no case below, so they stay empty here and still pass through
            // the SortBy formatting.
            string label = "";
            switch (mode)
            {
                case Mode.NameAZ:
                    label = AppResources.SortAZ;
                    break;

                case Mode.NameZA:
                    label = AppResources.SortZA;
                    break;

                case Mode.TimeNewest:
                    label = AppResources.SortNewer;
                    break;

                case Mode.TimerOldest:
                    label = AppResources.SortOlder;
                    break;

                case Mode.Rating:
                    label = AppResources.Rating;
                    break;

                case Mode.DistanceToMe:
                    label = AppResources.NaviDistanceMe;
                    break;

                case Mode.DistanceToMapCenter:
                    label = AppResources.NaviDistanceMapcenter;
                    break;

            }
            // Resource texts that already contain the word "sort" are used as they are; all others
            // are wrapped in the SortBy format, for example Rating becomes the SortBy text around
            // the Rating label.
            if (!label.ContainsCaseInvariant("sort")) label = string.Format(AppResources.SortBy, label);
            // TryParse uses a contains test, so a label with this checkmark prefix still parses
            // back to its mode.
            if (mode == current) label = Ratings.checkmark + " " + label;
            return label;
        }

        /// <summary>
        /// Reverses ModeLabel by looking for each resource text inside the label, ignoring case, in
        /// the fixed order below; the first match wins.
        /// </summary>
        public static bool TryParse(string modelabel, out Mode mode)
        {
            // The order matters if one resource text contains another, because a later, longer
            // text is never reached once an earlier one matches.
            if (modelabel.ContainsCaseInvariant(AppResources.SortAZ)) mode = Mode.NameAZ;
            else if (modelabel.ContainsCaseInvariant(AppResources.SortZA)) mode = Mode.NameZA;
            else if (modelabel.ContainsCaseInvariant(AppResources.SortNewer)) mode = Mode.TimeNewest;
            else if (modelabel.ContainsCaseInvariant(AppResources.SortOlder)) mode = Mode.TimerOldest;
            else if (modelabel.ContainsCaseInvariant(AppResources.Rating)) mode = Mode.Rating;
            else if (modelabel.ContainsCaseInvariant(AppResources.NaviDistanceMe)) mode = Mode.DistanceToMe;
            else if (modelabel.ContainsCaseInvariant(AppResources.NaviDistanceMapcenter)) mode = Mode.DistanceToMapCenter;
            else
            {
                // Unmatched labels, including any for Position and None, which have no resource
                // text, give None and false.
                mode = Mode.None;
                return false;
            }
            return true;
        }




        /// <summary>
        /// Gives an SQL clause only for the modes that map to a table column; distance, Position
        /// and None give an empty string, so the query is left unordered.
        /// </summary>
        public static string OrderBy(Mode sort)
        {
            if (sort == Mode.NameAZ) return "ORDER BY [Name] ASC";
            if (sort == Mode.NameZA) return "ORDER BY [Name] DESC";
            if (sort == Mode.Rating) return "ORDER BY [Rating] DESC";
            if (sort == Mode.TimeNewest) return "ORDER BY [DateTime] DESC";
            if (sort == Mode.TimerOldest) return "ORDER BY [DateTime] ASC";
            return string.Empty; // no sort
        }


        /// <summary>
        /// Sorts wrapped marks by the chosen mode; the distance modes and None come back unsorted.
        /// </summary>
        public static List<IMarkEx> GetSortedList(List<IMarkEx> _data, Mode _sortMode)
        {
            List<IMarkEx> sortedList = null;
            // TimerOldest sorts by DatetimeLocal but TimeNewest sorts by Created. Rating ties are
            // broken by name. For Position, marks that are not IMarkPoint get a null key. The
            // distance modes and None return the same list instance that was passed in, not a
            // copy.
            if (_sortMode == Mode.NameAZ) sortedList = _data.OrderBy(m => m.Mark.Name).ToList();
            else if (_sortMode == Mode.NameZA) sortedList = _data.OrderByDescending(m => m.Mark.Name).ToList();
            else if (_sortMode == Mode.Rating) sortedList = _data.OrderByDescending(m => m.Mark.Rating).ThenBy(m => m.Mark.Name).ToList();
            else if (_sortMode == Mode.TimerOldest) sortedList = _data.OrderBy(m => m.Mark.DatetimeLocal).ToList();
            else if (_sortMode == Mode.TimeNewest) sortedList = _data.OrderByDescending(m => m.Mark.Created).ToList();
            else if (_sortMode == Mode.Position) sortedList = _data.OrderBy(m => (m.Mark as IMarkPoint)?.Pos).ToList();

            else if (_sortMode == Mode.DistanceToMe || _sortMode == Mode.DistanceToMapCenter || _sortMode == 0) sortedList = _data;
            // Null only for a mode value outside the enum, since every named mode has a branch
            // above.
            return sortedList;

        }


        /// <summary>
        /// Same ordering rules as the IMarkEx overload, applied to bare marks.
        /// </summary>
        public static List<IMark> GetSortedList(IEnumerable<IMark> _data, Mode _sortMode)
        {
            List<IMark> sortedList = null;
            // Unlike the IMarkEx overload, the unsorted modes here return a new list built with
            // ToList.
            if (_sortMode == Mode.NameAZ) sortedList = _data.OrderBy(m => m.Name).ToList();
            else if (_sortMode == Mode.NameZA) sortedList = _data.OrderByDescending(m => m.Name).ToList();
            else if (_sortMode == Mode.Rating) sortedList = _data.OrderByDescending(m => m.Rating).ThenBy(m => m.Name).ToList();
            else if (_sortMode == Mode.TimerOldest) sortedList = _data.OrderBy(m => m.DatetimeLocal).ToList();
            else if (_sortMode == Mode.TimeNewest) sortedList = _data.OrderByDescending(m => m.Created).ToList();
            else if (_sortMode == Mode.Position) sortedList = _data.OrderBy(m => (m as IMarkPoint)?.Pos).ToList();

            else if (_sortMode == Mode.DistanceToMe || _sortMode == Mode.DistanceToMapCenter || _sortMode == 0) sortedList = _data.ToList();
            return sortedList;

        }
    }


    /// <summary>
    /// Rewrites SQL strings by text search, so the exact spacing of keywords such as " WHERE " and
    /// " SET " decides whether a rewrite happens.
    /// </summary>
    public class HelperSql
    {

        /// <summary>
        /// Adds a filter on the deleted column; rows with deleted NULL count as not deleted.
        /// </summary>
        public static string InjectDeletedCondition(string query, bool deleted, string from_table)
        {
            // A query that already filters on "deleted=" is returned untouched, so the helper can
            // run on a query more than once.
            if (query.ContainsCaseInvariant("deleted=")) return query;
            var condition = deleted ? "deleted=1" : "(deleted=0 OR deleted IS NULL)";
            string q;
            // The 7 skips the text " WHERE ". For example "SELECT * FROM wp WHERE IdCat=3" with
            // deleted false becomes "SELECT * FROM wp WHERE (deleted=0 OR deleted IS NULL) AND
            // IdCat=3". A query with no WHERE gets the clause appended at its very end.
            int ixwhere = query.IndexOfCaseInvariant(" WHERE ");
            if (ixwhere < 0) q = query + " WHERE " + condition;
            else q = query.Insert(ixwhere + 7, condition + " AND ");
            return q;
        }


        /// <summary>
        /// Adds a Modified column set to the current time in UPDATE statements, and extends the
        /// args array through ref to match.
        /// </summary>
        public static string InjectModified(string command, ref object[] args)
        {
            // Statements naming the trackpoint or renderthemes tables are left alone and their
            // args are not changed.
            if (command.ContainsCaseInvariant(" trackpoint ") || command.ContainsCaseInvariant(" renderthemes "))
            {
                return command;
            }
            // The new Modified=? is the first placeholder after SET, so its value has to become
            // args[0].
            var result = command.Replace(" SET ", " SET Modified=?, ");
            var list = args.ToList();
            // Prepending keeps each existing arg lined up with its own placeholder, which now sits
            // one position later.
            list.Insert(0, DateTime.Now);
            args = list.ToArray();
            return result;
        }


        /// <summary>
        /// Joins conditions with AND and skips null or empty ones, so ("a=1", "", "b=2") gives "a=1
        /// AND b=2", and all-empty input gives an empty string.
        /// </summary>
        public static string CombineWhere(params string[] conditions)
        {
            var collection = conditions.Where(c => !string.IsNullOrEmpty(c));
            var condition = string.Join(" AND ", collection);
            return condition;
        }



        /// <summary>
        ///  prepare LIKE '%XXX%'
        ///  => LIKE ?
        ///  und ersetze den eingebetteten string
        ///  durch ein extra parameter am Ende von args
        /// </summary>
        /// <param name="query"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public static string PrepareLike(string query, ref object[] args)
        {
            // Nothing changes unless the query has both " like " (any case) and a '%'.
            string result = query;
            if (query.ContainsCaseInvariant(" like ") && query.Contains("%"))
            {
                // The lazy match replaces each quoted pattern separately, so two LIKE clauses
                // become two ? placeholders rather than one span.
                string regex = " '%.*?%' ";
                string replacement = " ? ";
                result = Regex.Replace(query, regex, replacement, RegexOptions.IgnoreCase);
                var splitter = new string[] { " '%", "%' " };
                // Splitting on the opening and closing quote markers leaves each search text as
                // its own piece. A piece counts only if it was wrapped by both markers in the
                // query, which filters out the SQL text between the patterns.
                var strings_array = query.Split(splitter, StringSplitOptions.None);
                var list = args.ToList();

                // One arg is added per occurrence in query order and appended after the existing
                // args, so the LIKE placeholders must come after every other ? in the query.
                foreach (var s in strings_array)
                {
                    var s_with_quotes = splitter[0] + s + splitter[1];
                    if (query.Contains(s_with_quotes))
                    {
                        var arg = "%" + s + "%";
                        list.Add(arg);
                    }
                }
                args = list.ToArray();

            }
            return result;
        }

        /// <summary>
        /// Runs PrepareLike on a sample with two identical LIKE patterns.
        /// </summary>
        public static void TestPrepareLike(params object[] args)
        {
            var search = "äpf";
            // Traced: this becomes "  AND ( name LIKE ? OR info LIKE ? ) " and two copies of
            // "%äpf%" are appended to args.
            var query = $"  AND ( name LIKE '%{search}%' OR info LIKE '%{search}%' ) ";
            var q = PrepareLike(query, ref args);
        }

    }




    /// <summary>
    /// Holds label placement, statistics display and the optional extra styles that replace the
    /// main style for arrows, dots, font and breaks.
    /// </summary>
    public class MarkStyleEx
    {
        public int LabelAnchor { get; set; }
        public int LabelOffsetX { get; set; }
        public int LabelOffsetY { get; set; }
        public bool HideColor1 { get; set; } = false;
        public bool HideColor2 { get; set; } = false;

        public EnumsConsts.eStatisticFlags LabelStatsFlags { get; set; }
        public bool LabelStatsShow { get; set; }

        #region extras

        public ExtraStyle ArrowsStyle { get; set; }
        public ExtraStyle DotsStyle { get; set; }
        public ExtraStyle FontStyle { get; set; }
        public BreaksStyle BreakStyle { get; set; }

        public enum WhichExtra { Arrows, Dots, Font, Breaks }

        /// <summary>
        /// Creates the requested extra style with defaults on first access and stores it, so later
        /// calls return the same object and changes made to it persist.
        /// </summary>
        public ExtraStyle GetExtraStyle(WhichExtra whichextra)
        {
            if (whichextra == WhichExtra.Breaks)
            {
                // Breaks default to the DefaultBreaks colours and a duration of 6 with Unit 1,
                // that is 360 minutes.
                if (this.BreakStyle == null) this.BreakStyle = new BreaksStyle()
                { OverrideStyle = true, MarkStyle = MarkStyle.DefaultBreaks, Duration = 6, Unit = 1 /* hours */ };
                return this.BreakStyle;
            }
            else if (whichextra == WhichExtra.Arrows)
            {
                if (this.ArrowsStyle == null) this.ArrowsStyle = new ExtraStyle() { OverrideStyle = true, MarkStyle = MarkStyle.Default };
                return this.ArrowsStyle;
            }
            else if (whichextra == WhichExtra.Dots)
            {
                if (DotsStyle == null) this.DotsStyle = new ExtraStyle() { OverrideStyle = true, MarkStyle = MarkStyle.Default };
                return DotsStyle;
            }
            else if (whichextra == WhichExtra.Font)
            {
                if (this.FontStyle == null) this.FontStyle = new ExtraStyle() { OverrideStyle = true, MarkStyle = MarkStyle.Default };
                return this.FontStyle;
            }
            // Reached only for a WhichExtra value outside the enum.
            return null;
        }

        /// <summary>
        /// Picks the style to draw with: the parent style unless the extra style is set to
        /// override. A freshly created extra style has OverrideStyle true, so asking for one
        /// switches the element to MarkStyle.Default.
        /// </summary>
        public IMarkStyle GetExtraStyle(IMarkStyle parentstyle, WhichExtra whichextra)
        {
            ExtraStyle extrastyle = GetExtraStyle(whichextra);
            // An extra style that does not override falls back to the parent style.
            if (!extrastyle.OverrideStyle) return parentstyle;
            return extrastyle.MarkStyle;
        }



        /// <summary>
        /// Pairs a style with a flag that decides whether it replaces the parent style.
        /// </summary>
        public class ExtraStyle
            // mögliche extra-Stile für Pfeile, Punkte, Schrift etc
        {
            public bool OverrideStyle { get; set; }
            public MarkStyle MarkStyle { get; set; }
        }



        /// <summary>
        /// Adds a duration window in a chosen unit to an extra style.
        /// </summary>
        public class BreaksStyle : ExtraStyle
        {
            // Unit: 0 = minutes, 1 = hours, 2 = days
            public int DurationMinutesMin
            {
                // Converts Duration to minutes from Unit; for example Duration 6 with Unit 1 gives
                // 360, and an unknown Unit gives 0.
                get
                {
                    if (Unit == 0) return Duration;
                    if (Unit == 1) return Duration * 60;
                    if (Unit == 2) return Duration * 60 * 24;
                    return 0;
                }
            }
            /// <summary>
            /// Same conversion as DurationMinutesMin, applied to DurationMax.
            /// </summary>
            public int DurationMinutesMax
            {
                get
                {
                    if (Unit == 0) return DurationMax;
                    if (Unit == 1) return DurationMax * 60;
                    if (Unit == 2) return DurationMax * 60 * 24;
                    return 0;
                }
            }

            public int Unit { get; set; }
            public int Duration { get; set; }
            public int DurationMax { get; set; }

            public override int GetHashCode()
            {
                // Addition binds tighter than XOR, so this is Unit ^ (Duration + DurationMax);
                // Unit 1, Duration 6, DurationMax 0 gives 1 ^ 6 = 7.
                int result = this.Unit ^ this.Duration + this.DurationMax;
                return result;
            }

            /// <summary>
            /// Two objects count as equal whenever their hash codes match, so equality depends on
            /// the value built in GetHashCode.
            /// </summary>
            public override bool Equals(object obj)
            {
                int result = this.GetHashCode();
                int? otherhashcode = obj?.GetHashCode();
                return result == otherhashcode;
            }

            /// <summary>
            /// MemberwiseClone copies fields shallowly; the MarkStyle reference is shared with the
            /// original.
            /// </summary>
            public BreaksStyle Clone() => this.MemberwiseClone() as BreaksStyle;
        }
        #endregion extras





        /// <summary>
        /// Keeps Json.NET from writing this property, which would return another MarkStyleEx to
        /// serialize on every read.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public MarkStyleEx Clone => this.MemberwiseClone() as MarkStyleEx;

    }


    /// <summary>
    /// Holds the colours, sizes, symbol and flag style of a mark, plus its extended settings.
    /// </summary>
    public class MarkStyle : IMarkStyle
    {

        public int Size1 { get; set; } = 100;
        public int Size2 { get; set; } = 100;


        public string Symbol { get; set; } = string.Empty;
        #region ColorHelpers

        /// <summary>
        /// Starts non-null, so GetExtraStyle can be called on a new style without a null check.
        /// </summary>
        public MarkStyleEx MarkStyleEx { get; set; } = new MarkStyleEx();
        #endregion ColorHelpers


        #region Constructors
        public MarkStyle() { }
        public MarkStyle(string symbol)
        {
            this.Symbol = symbol;
        }

        /// <summary>
        /// Copies another style field by field and takes a shallow clone of its MarkStyleEx, or
        /// null if it has none.
        /// </summary>
        public MarkStyle(IMarkStyle style)
        {
            this.Color1 = style.Color1;
            this.Color2 = style.Color2;
            this.Size1 = style.Size1;
            this.Size2 = style.Size2;
            this.Symbol = style.Symbol;
            this.Flagstyle = style.Flagstyle;
            this.MarkStyleEx = style.MarkStyleEx?.Clone;
        }
        #endregion Constructors


        public int Color1 { get; set; }

        public int Color2 { get; set; }

        public int Flagstyle { get; set; }

        /// <summary>
        /// Shallow copy: MarkStyleEx is the same object in both, so edits to its extras show in
        /// both styles.
        /// </summary>
        public MarkStyle Clone()
        {
            return this.MemberwiseClone() as MarkStyle;
        }

        /// <summary>
        /// Each read builds a new instance, so callers can change the result without affecting
        /// other users.
        /// </summary>
        public static MarkStyle Default => new MarkStyle()
        {
            Color1 = HelperX.ColorBlack,
            Color2 = HelperX.ColorWhite,
            Size1 = 100,
            Size2 = 100
        };

        /// <summary>
        /// The break style's defaults: green on black, with Size1 doubled to 200.
        /// </summary>
        public static MarkStyle DefaultBreaks => new MarkStyle()
        {
            Color1 = HelperX.ColorGreen,
            Color2 = HelperX.ColorBlack,
            Size1 = 200,
            Size2 = 100
        };
    }


    /// <summary>
    /// Builds small selections of sample waypoints, a track and a route.
    /// </summary>
    public class TestMarks
    {
        public static Selection SelectionWps()
        {
            var data = new List<Waypoint>()
            {
            new Waypoint(){ Name = "wWp 1-1", IdCat=1, Info="erster wp",Lat=-22,Lon=18},
            new Waypoint(){ Name = "wWp 1-2", IdCat=1, Info="zweiter wp",Lat=-22.1,Lon=18.2},
            };
            // Each waypoint is wrapped through DbHelper.NewMarkEx with no view model.
            return new Selection(data.Select(m => DbHelper.NewMarkEx(m)));
        }

        public static Selection SelectionTracks()
        {
            var points = new List<Trackpoint>
            {
                new Trackpoint(){ IdParent=1, Lat=-22.1,Lon=18 },
                new Trackpoint(){ IdParent=1, Lat=-22.2,Lon=18 },
                new Trackpoint(){ IdParent=1, Lat=-22.3,Lon=18 },
            };
            // The three points share IdParent 1, which matches the track's Id 1 below.
            var segments = new Segments(points);
            var track = new Track { Name = "track1", Id = 1 };
            var markex = new TrackEx(track);
            markex.Track = segments;
            var selection = new Selection(markex);
            return selection;
        }


        public static Selection SelectionRoutes()
        {
            var points = new List<RouteWaypoint>
            {
                new RouteWaypoint(){ IdParent=1, Name="rwp1", Lat=-22.1,Lon=18 },
                new RouteWaypoint(){ IdParent=1, Name="rwp2", Lat=-22.2,Lon=18 },
                new RouteWaypoint(){ IdParent=1, Name="rwp3", Lat=-22.3,Lon=18 },
            };
            // The RouteWaypoints below use IdParent 1, matching this route's Id.
            var route = new Route { Name = "route1", Id = 1, Profile = Profile.CreateOffroadProfile };
            var markex = new RouteEx(route);
            markex.RWPs = points;
            var selection = new Selection(markex);
            return selection;
        }
    }

    /// <summary>
    /// Addresses a mark by path, datatype, category id, id and parent id, with IdTmp as a shortcut
    /// identity for in-memory marks.
    /// </summary>
    public class UID
    {
        private const char SEPARATOR = '|';

        public int IdParent;
        public int IdCat;
        public int Id;
        /// <summary>
        /// Copied from the IMarkEx ID in Create; IsEqual uses it first when it is non-zero.
        /// </summary>
        public long IdTmp;
        public EnumsConsts.eDatatypes Datatype;

        #region StaticInstances
        public static UID Empty => new UID();
        #endregion

        #region public properties / methods / functions



        /// <summary>
        /// A UID counts as valid if it has a path or a datatype above zero; UID.Empty has neither.
        /// </summary>
        public bool IsValid => !string.IsNullOrEmpty(this.Path) || Datatype > 0;

        /// <summary>
        /// Decides whether this UID lies under the other one by checking path, then category, then
        /// parent id. For example, a trackpoint with Path "a.db", IdCat 2 and IdParent 7 is a child
        /// of a track with Path "a.db", IdCat 2 and Id 7.
        /// </summary>
        public bool IsChildOf(UID otheruid)
        {
            // path first
            if (otheruid.Path != null && !Path.ContainsCaseInvariant(otheruid.Path))
            {
                // The path test is a case-insensitive contains, so a database path is taken to
                // contain its own categories and marks.
                if (Path.Contains("Cache") && otheruid.Datatype == EnumsConsts.eDatatypes.GpsDevice)
                {
                    // UID Cache ist untypisch. Aber die kann zu jedem Gps Device gehören
                    return true;
                }
                return false;
            }
            // Once the other UID names a category, the paths must match exactly, including case.
            if (otheruid.IdCat != 0 && !string.Equals(otheruid.Path, Path)) return false; // other has categorie, so it has to be the right path
            // categorie additonally
            if (otheruid.IdCat != 0 && IdCat != 0 && otheruid.IdCat != IdCat) return false; // other has categorie, but the wrong one
            // parent ID, but not always available
            if (IdParent != 0 && otheruid.Id != IdParent) return false;
            // Every test passed, or the fields needed for it were zero.
            return true;
        }

        public bool IsEqual(UID otheruid)
        {
            // A null other is never equal; the temporary ID is compared next.
            if (otheruid == null) return false;
            // Two UIDs that share a non-zero IdTmp are equal whatever their other fields;
            // otherwise IdTmp plays no part.
            if (IdTmp != 0 && otheruid.IdTmp == IdTmp) return true;
            // The path compare ignores case using the current culture; the ids and the datatype
            // must all match exactly.
            var equal = string.Equals(otheruid.Path, this.Path, StringComparison.CurrentCultureIgnoreCase);
            return equal
                && otheruid.IdParent == IdParent
                && otheruid.IdCat == IdCat
                && otheruid.Id == this.Id
                && otheruid.Datatype == this.Datatype

                ;
        }




        /// <summary>
        /// Writes Path|Datatype|IdCat|Id|IdParent, for example IdCat 3, Id 12 and no parent give
        /// "x.db|&lt;datatype&gt;|3|12|0". IdTmp is appended as a sixth field only when Id and
        /// IdCat are both zero.
        /// </summary>
        public override string ToString()
        {
            if (Id == 0 && IdCat == 0 && IdTmp != 0)
                return this.Path + SEPARATOR + ((int)this.Datatype).ToString() + SEPARATOR + this.IdCat.ToString() + SEPARATOR + this.Id.ToString() + SEPARATOR + this.IdParent.ToString() + SEPARATOR + IdTmp.ToString();
            else
                return this.Path + SEPARATOR + ((int)this.Datatype).ToString() + SEPARATOR + this.IdCat.ToString() + SEPARATOR + this.Id.ToString() + SEPARATOR + this.IdParent.ToString();
        }

        public string ToStringRelativePath(IDbOperations dboperations)
        {
            // Overwrites Path itself, so the UID keeps the converted path after this call.
            Path = Rootfolder.ToQvmPath(Path);
            return this.ToString();
        }



        #endregion public properties / methods / functions
        #region STATIC CREATE / HELPERS



        /// <summary>
        /// Builds the UID for a wrapped mark, with a different path and id rule for each datatype.
        /// Any exception, for example a null view model reaching GetTrack, gives Empty instead.
        /// </summary>
        public static UID Create(IMarkEx markex)
        {
            try
            {
                var mark = markex.Mark;
                var viewmodel = markex.Viewmodel;
                var result = new UID();
                result.IdTmp = markex.ID;
                result.Datatype = DbHelper.Datatype(mark);
                // Connections get a path with the "external:" prefix and only a datatype, no ids.
                if (result.Datatype == EnumsConsts.eDatatypes.Connection)
                {
                    result.Path = "external:" + mark.Name;
                }
                else if (result.Datatype == EnumsConsts.eDatatypes.Folder)
                {
                    result.Path = mark.Source;

                }
                else if (result.Datatype == EnumsConsts.eDatatypes.Database)
                {
                    // external dbs need special protocol
                    if (DbExtensions.ExternalDataProvider(markex) != null)
                    {
                        // Databases served by an external data provider get a path combining
                        // "external:", Source and Name.
                        result.Path = System.IO.Path.Combine("external:", mark.Source, mark.Name);
                    }
                    else
                    {
                        result.Path = mark.Source;
                    }
                }
                else if (result.Datatype == EnumsConsts.eDatatypes.Categorie)
                {
                    // For a category, both IdCat and Id hold the category's own id, which matches
                    // what Parent builds for a mark in that category.
                    result.Path = viewmodel?.Path;
                    result.IdCat = mark.Id;
                    result.Id = mark.Id;
                }
                else if (result.Datatype == EnumsConsts.eDatatypes.GpsDevice)
                {
                    // A GPS device with a Source is addressed as a Database at that path; one
                    // without a Source gets the "gpsdevices:" prefix.
                    if (!string.IsNullOrEmpty(mark.Source))
                    {
                        result.Datatype = EnumsConsts.eDatatypes.Database;
                        result.Path = mark.Source;
                    }
                    else
                    {
                        result.Path = "gpsdevices:" + mark.Name;
                    }
                }
                else if (result.Datatype == EnumsConsts.eDatatypes.Trackpoint)
                {
                    // Points take their parent id from the point and their category from the
                    // parent track, looked up in the view model; the category stays 0 when the
                    // track is not found.
                    result.Path = viewmodel?.Path;
                    result.Id = mark.Id;
                    result.IdParent = (mark as IMarkPoint).IdParent;
                    var track = viewmodel.GetTrack(result.IdParent);
                    if (track != null) result.IdCat = track.IdCat;
                }
                else if (result.Datatype == EnumsConsts.eDatatypes.RouteWP)
                {
                    // Route points follow the same rule as trackpoints, with the category taken
                    // from the parent route.
                    result.Path = viewmodel?.Path;
                    result.Id = mark.Id;
                    result.IdParent = (mark as IMarkPoint).IdParent;
                    var route = viewmodel.GetRoute(result.IdParent);
                    if (route != null) result.IdCat = route.IdCat;
                }
                else
                {
                    // Without a view model the path falls back to the mark's Source, or to its
                    // Name when Source is null.
                    if (viewmodel == null)
                    // unclear, welches ding das sein soll, eine wp kategorie? die haupt db?
                    {
                        result.Path = markex.Mark.Source ?? markex.Mark.Name;
                    }
                    else
                    {
                        result.Path = viewmodel.Path;
                    }
                    result.IdCat = mark.IdCat;
                    result.Id = mark.Id;
                }
                return result;
            }
            catch (Exception)
            {
                // A fresh UID with empty path and zero ids, which IsValid reports as not valid.
                return Empty;
            }
        }

        /// <summary>
        ///  sucht die Route zu einem uid string in den übergebenen dbs
        /// </summary>
        /// <param name="uidstring"></param>
        /// <param name="alldbs"></param>
        /// <returns></returns>
        public static IMarkEx FindMark(string uidstring, List<ViewModel> alldbs)
        {
            // Only routes are found: the UID's path must match a view model's Path exactly, and
            // its Id is then looked up as a route.
            if (string.IsNullOrEmpty(uidstring)) return null;
            var uid = Create(uidstring);
            var viewmodel = alldbs.FirstOrDefault(a => a.Path == uid.Path);
            if (viewmodel != null)
            {
                Route route = viewmodel.GetRoute(uid.Id);
                if (route != null) return DbHelper.NewMarkEx(route, viewmodel);
            }
            return null;
        }

        /// <summary>
        /// Gives the UID one level up. Points lead to their track or route, marks to their
        /// category, a category to its database, a database or folder to its directory, and a GPS
        /// device to the "gpsdevices:" folder.
        /// </summary>
        public UID Parent
        {
            get
            {
                try
                {
                    switch (Datatype)
                    {
                        case EnumsConsts.eDatatypes.Trackpoint:
                            // The parent's Id comes from IdParent, and the category is kept so
                            // that IsChildOf's category test still passes.
                            return new UID() { Path = Path, Datatype = EnumsConsts.eDatatypes.Track, IdCat = IdCat, Id = IdParent };
                        case EnumsConsts.eDatatypes.RouteWP:
                            return new UID() { Path = Path, Datatype = EnumsConsts.eDatatypes.Route, IdCat = IdCat, Id = IdParent };

                        case EnumsConsts.eDatatypes.Database:
                        case EnumsConsts.eDatatypes.Folder:
                            // For example, Database "/data/maps/a.db" gives Folder "/data/maps". A
                            // root path gives null rather than Empty.
                            var parent = System.IO.Path.GetDirectoryName(Path);
                            if (parent == null) return null;
                            // Parents under "external:" are typed as ConnectionBrowser so they
                            // stay in the external branch.
                            return new UID() { Path = parent, Datatype = parent.StartsWith("external:") ? EnumsConsts.eDatatypes.ConnectionBrowser : EnumsConsts.eDatatypes.Folder };
                        case EnumsConsts.eDatatypes.Connection:
                            return Empty;
                        case EnumsConsts.eDatatypes.GpsDevice:
                            return new UID() { Path = "gpsdevices:", Datatype = EnumsConsts.eDatatypes.Folder };

                        case EnumsConsts.eDatatypes.Waypoint:
                        case EnumsConsts.eDatatypes.Route:
                        case EnumsConsts.eDatatypes.Track:
                        case EnumsConsts.eDatatypes.Map:
                        case EnumsConsts.eDatatypes.Drawing:
                        case EnumsConsts.eDatatypes.Project:
                        case EnumsConsts.eDatatypes.Photo:
                            // The category UID uses IdCat as its Id, as Create does for
                            // categories.
                            return new UID() { Path = Path, Id = IdCat, IdCat = IdCat, Datatype = EnumsConsts.eDatatypes.Categorie };
                        case EnumsConsts.eDatatypes.Categorie:
                            return new UID() { Path = Path, Datatype = EnumsConsts.eDatatypes.Database };
                    }
                    // Datatypes without a case here, such as Connection, end at Empty.
                    return Empty;
                }

                catch (System.Exception ex)
                {
                    return Empty;
                }
            }
        }

        /// <summary>
        /// Parses the string that ToString writes; the optional second argument is never read. The
        /// sixth IdTmp field is ignored, so IdTmp stays 0.
        /// </summary>
        public static UID Create(string uidstring, IDbOperations dboperations_not_used = null)
        {
            if (string.IsNullOrEmpty(uidstring)) return null;
            var uid = new UID();
            try
            {
                // A string with fewer than five fields throws when a missing index is read; the
                // catch then returns the fields filled so far.
                var splits = uidstring.Split(SEPARATOR);
                // ToString writes Path unchanged, so reading it back passes the path through
                // Rootfolder.ToRealPath.
                uid.Path = Rootfolder.ToRealPath(splits[0]);
                // The datatype must parse; if it fails, the UID comes back holding only the path.
                uid.Datatype = (EnumsConsts.eDatatypes)Int32.Parse(splits[1]);
                // Ids that are not numbers become 0 without an exception.
                Int32.TryParse(splits[2], out uid.IdCat);
                Int32.TryParse(splits[3], out uid.Id);
                Int32.TryParse(splits[4], out uid.IdParent);
                return uid;
            }
            catch (System.Exception ex)
            {
            }

            return uid;

        }
        #endregion

        /// <summary>
        /// Starts as an empty string rather than null, so IsChildOf and ToString can read the path
        /// of a new UID.
        /// </summary>
        public string Path = string.Empty;
    }






    /// <summary>
    /// Keeps up to five snapshots of one mark, newest first, and restores the part of the mark that
    /// fits its datatype.
    /// </summary>
    public class UndoEdit
    {
        IMarkEx _markex = null;
        /// <summary>
        /// Saving a sixth snapshot drops the oldest.
        /// </summary>
        const int _maxSteps = 5;

        List<IMarkEx> _lastStates = new List<IMarkEx>();

        public UndoEdit(IMarkEx markex)
        {
            _lastStates = new List<IMarkEx>() { };
            _markex = markex;
        }

        public bool CanUndo => _lastStates.Count > 0;

        /// <summary>
        /// Makes the given mark the undo target and pushes a clone of its current state; null input
        /// is ignored.
        /// </summary>
        public void SaveState(IMarkEx markex)
        {
            if (markex == null) return;
            _markex = markex;
            // Inserting at index 0 keeps the newest snapshot first, so UndoLast always restores
            // the most recent save.
            _lastStates.Insert(0, markex.Clone);
            if (_lastStates.Count > _maxSteps) _lastStates.RemoveAt(_lastStates.Count - 1);
        }

        /// <summary>
        /// Restores one step into the current target, then discards that snapshot.
        /// </summary>
        public bool UndoLast()
        {
            bool undone = false;
            if (CanUndo)
            {
                // Routes get their route waypoints back, tracks their track data and waypoints the
                // whole Mark. For any other datatype the snapshot is kept and false is returned.
                if (_markex.Datatype == EnumsConsts.eDatatypes.Route)
                {
                    (_markex as RouteEx).RWPs = (_lastStates[0] as RouteEx).RWPs;
                    _lastStates.RemoveAt(0);
                    undone = true;
                }
                else if (_markex.Datatype == EnumsConsts.eDatatypes.Track)
                {
                    _markex.Track = _lastStates[0].Track;
                    _lastStates.RemoveAt(0);
                    undone = true;
                }
                else if (_markex.Datatype == EnumsConsts.eDatatypes.Waypoint)
                {
                    _markex.Mark = _lastStates[0].Mark;
                    _lastStates.RemoveAt(0);
                    undone = true;
                }
                else undone = false;
            }
            return undone;
        }

        /// <summary>
        /// Only marks implementing IMarkWithPointsEx carry an Undo history; any other mark is
        /// ignored.
        /// </summary>
        public static void SaveUndoState(IMarkEx markex)
        {
            if (markex is IMarkWithPointsEx wp) wp.Undo.SaveState(markex);
        }

    }



}
