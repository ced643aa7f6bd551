/*
 * Holds the built-in look of each kind of map object and lets users override it in memory.
 * InitDefaultStyles must run first: it fills the private table of built-in styles and adopts the
 * caller's dictionary as the override table. Every lookup goes through
 * GetDefaultStyle(StyleTypes), which prefers an override and otherwise falls back to the built-in
 * entry; the apply, create and drawing-type methods all route through it. The ChangeDefaultStyle
 * overloads and SetDefaultStyle write overrides, while the ResetUserStyles overloads drop one or
 * all of them. Marks are tied to a style slot either explicitly or through FromDatatype, which
 * maps their datatype.
 */
using System.Collections.Generic;
namespace LanraVia.Db.Style
{
    /// <summary>
    /// Verwaltet den Zugriff auf die von der QV-Desktop oder der QV-Mobile definierten Stile
    /// </summary>
    public static class DefaultStyles
    {
        /// <summary>
        /// Numeric values are given explicitly and do not follow declaration order; Route and rwp
        /// are aliases sharing the values of RouteStyle and RouteWpStyle, so they address the same
        /// dictionary entries. Drawing styles start at DrawngBase (100); DrawngBase itself and None
        /// get no built-in entry, so looking them up without an override throws
        /// KeyNotFoundException.
        /// </summary>
        public enum StyleTypes
        {
            None = 0,
            WaypointStyle = 1,
            PoiStyle = 2,
            PhotoStyle = 21,
            SharedIconStyle = 3,
            SharedTracklogStyle = 4,
            TracklogStyle = 5,
            MobStyle = 6,
            MyLocationStyle = 7,
            RouteStyle = 8,
            ActiveRouteStyle = 9,
            AlternativeRoute = 22,
            MeasureRouteStyle = 23,
            RouteStartWpStyle = 10,
            RouteWpStyle = 11,
            RouteWpStyleGarminShp = 20,
            RouteDestinationWpStyle = 12,
            MeasureRouteWpStyle = 24,
            TrackStyle = 13,
            CursorStyle = 14,
            CalpointStyle = 15,
            HighlightStyle = 16,
            ER_Route = 17,
            ER_RouteStartpoint = 18,
            WeatherIcon = 19,
            Blockage = 26,
            DragButton = 27,
            // other names
            Route = RouteStyle,
            rwp = RouteWpStyle,
            DrawngBase = 100,
            DrawingLine = DrawngBase + 2,
            DrawingArea = DrawngBase + 1,
            DrawHighlight = DrawngBase + 3,
            DrawingSymbol = DrawngBase + 5,
            DrawingLabel = DrawngBase + 4,
        }

        /// <summary>
        /// Try to get the user overridden StyleTypes
        /// </summary>
        public static Dictionary<StyleTypes, IMarkStyle> UserStyles { get; private set; }

        /// <summary>
        /// Built-in styles, filled only by InitDefaultStyles and null until then, so a
        /// GetDefaultStyle call made earlier fails once it reaches this table.
        /// </summary>
        private static Dictionary<StyleTypes, IMarkStyle> _defaults;

        /// <summary>
        /// UserStyles takes the passed dictionary itself, so later ChangeDefaultStyle and
        /// ResetUserStyles calls modify the caller's dictionary; passing null means no overrides. A
        /// fresh built-in table is created on each call, so calling this again does not hit
        /// duplicate keys in Add.
        /// </summary>
        public static void InitDefaultStyles(Dictionary<StyleTypes, IMarkStyle> usersettings)
        {
            UserStyles = usersettings;
            // Sizes divided by scale become three quarters of the nominal value and the int cast
            // drops any fraction, so 200f / scale gives about 150 and 600f / scale about 450.
            float scale = 4f / 3f;
            _defaults = new Dictionary<StyleTypes, IMarkStyle>();
            _defaults.Add(StyleTypes.WaypointStyle, new MarkStyle { Color1 = HelperX.Argb2Color(255, 255, 0, 0), Color2 = HelperX.Argb2Color(255, 255, 255, 255), Symbol = "g16a_square" });
            _defaults.Add(StyleTypes.PoiStyle, new MarkStyle { Color1 = HelperX.Argb2Color(255, 100, 100, 255), Symbol = "g16a_flag" });
            _defaults.Add(StyleTypes.RouteWpStyleGarminShp, new MarkStyle { Color1 = HelperX.Argb2Color(255, 128, 128, 128), Symbol = "g16a_circle" });
            _defaults.Add(StyleTypes.RouteDestinationWpStyle, new MarkStyle { Flagstyle = 1, Size1 = (int)(200f / scale), Symbol = "fahne_ziel" });
            _defaults.Add(StyleTypes.RouteStyle, new MarkStyle { Color1 = HelperX.Argb2Color(255, 0, 128, 0), Color2 = HelperX.Argb2Color(255, 255, 255, 255), Flagstyle = 0x10 });
            _defaults.Add(StyleTypes.AlternativeRoute, new MarkStyle { Color1 = HelperX.Argb2Color(128, 100, 100, 100), Size1 = 200, Flagstyle = 18 });
            _defaults.Add(StyleTypes.MeasureRouteStyle, new MarkStyle { Color1 = HelperX.Argb2Color(200, 222, 173, 222), Size1 = 200, Flagstyle = 18 });
            _defaults.Add(StyleTypes.MeasureRouteWpStyle, new MarkStyle { Color1 = HelperX.Argb2Color(255, 222, 111, 222), Size1 = (int)(100f / scale), Flagstyle = 2, Symbol = "g16a_circle" });
            _defaults.Add(StyleTypes.ER_Route, new MarkStyle { Color1 = HelperX.Argb2Color(255, 0, 160, 0), Color2 = HelperX.Argb2Color(255, 255, 255, 255), Size1 = 80, Size2 = 80, Flagstyle = 0x10 });
            _defaults.Add(StyleTypes.TrackStyle, new MarkStyle { Color1 = HelperX.Argb2Color(127, 0, 0, 255), Color2 = HelperX.Argb2Color(255, 255, 255, 255), Flagstyle = 50 });
            // Only ActiveRouteStyle and TracklogStyle differ by platform; every other entry is
            // added the same way on both.
            if (PlatformDependant.IsQVM)
            {
                _defaults.Add(StyleTypes.ActiveRouteStyle, new MarkStyle { Color1 = HelperX.Argb2Color(128, 255, 25, 25), Size1 = 300, Flagstyle = 82 });
                _defaults.Add(StyleTypes.TracklogStyle, new MarkStyle { Color1 = HelperX.Argb2Color(106, 130, 130, 130), Color2 = 0, Size1 = 200, Flagstyle = 2 });
            }
            else
            {
                _defaults.Add(StyleTypes.ActiveRouteStyle, new MarkStyle { Color1 = HelperX.Argb2Color(60, 0, 0, 255), Size1 = 400, Flagstyle = 18 });
                _defaults.Add(StyleTypes.TracklogStyle, new MarkStyle { Color1 = HelperX.Argb2Color(255, 0, 0, 255), Color2 = HelperX.Argb2Color(255, 255, 255, 255), Flagstyle = 18 });
            }

            _defaults.Add(StyleTypes.RouteStartWpStyle, new MarkStyle { Flagstyle = 1, Size1 = (int)(200f / scale), Symbol = "fahne_gruen" });
            _defaults.Add(StyleTypes.RouteWpStyle, new MarkStyle { Color1 = HelperX.Argb2Color(255, 255, 0, 0), Size1 = (int)(100f / scale), Flagstyle = 2, Symbol = "g16a_circle" });
            _defaults.Add(StyleTypes.MobStyle, new MarkStyle { Color1 = HelperX.Argb2Color(255, 255, 0, 0), Color2 = HelperX.Argb2Color(255, 250, 210, 0), Symbol = "g16a_square" });
            _defaults.Add(StyleTypes.MyLocationStyle, new MarkStyle { Size1 = (int)(600f / scale), Symbol = "arrow64_orange", Flagstyle = 3 });
            _defaults.Add(StyleTypes.PhotoStyle, new MarkStyle { Color1 = HelperX.Argb2Color(255, 0, 0, 0), Color2 = HelperX.Argb2Color(255, 255, 255, 255), Size1 = 100, Size2 = 100, Flagstyle = 3 });
            _defaults.Add(StyleTypes.ER_RouteStartpoint, new MarkStyle { Size1 = 130, Symbol = "ermicon64", Flagstyle = 1 });
            _defaults.Add(StyleTypes.CursorStyle, new MarkStyle { Size1 = (int)(150f / scale), Symbol = "cursor", Flagstyle = 3 });
            _defaults.Add(StyleTypes.CalpointStyle, new MarkStyle { Size1 = (int)(200f / scale), Symbol = "calpoint", Flagstyle = 1 });
            _defaults.Add(StyleTypes.HighlightStyle, new MarkStyle { Size1 = (int)(300f / scale), Symbol = "highlight", Flagstyle = 3 });
            _defaults.Add(StyleTypes.DragButton, new MarkStyle { Size1 = (int)(300f / scale), Symbol = "qvm_dragimage", Flagstyle = 0x103 });
            _defaults.Add(StyleTypes.SharedIconStyle, new MarkStyle { Color1 = HelperX.Argb2Color(255, 255, 0, 0), Size1 = (int)(200f / scale), Symbol = "g64_arrow2" });
            _defaults.Add(StyleTypes.SharedTracklogStyle, new MarkStyle { Color1 = HelperX.Argb2Color(255, 255, 0, 0), Color2 = HelperX.Argb2Color(255, 255, 255, 255), Flagstyle = 18 });
            _defaults.Add(StyleTypes.WeatherIcon, new MarkStyle { Color1 = HelperX.Argb2Color(255, 0, 0, 0), Color2 = HelperX.Argb2Color(255, 255, 255, 255), Size1 = (int)(500f / scale), Size2 = 120, Flagstyle = 1 });
            _defaults.Add(StyleTypes.Blockage, new MarkStyle { Color1 = HelperX.Argb2Color(255, 150, 0, 0), Size1 = (int)(150f / scale), Symbol = "g16a_geocachefound", Flagstyle = 2 });

            // Drawing styles take some of their colors from System.Drawing named colors packed
            // into an int with ToArgb.
            _defaults.Add(StyleTypes.DrawingLine, new MarkStyle { Color1 = System.Drawing.Color.LightBlue.ToArgb(), Color2 = System.Drawing.Color.White.ToArgb(), Size1 = 100 });
            _defaults.Add(StyleTypes.DrawHighlight, new MarkStyle { Color1 = HelperX.Argb2Color(128, 255, 128, 200), Size1 = 400 });
            _defaults.Add(StyleTypes.DrawingArea, new MarkStyle { Color1 = System.Drawing.Color.LightGreen.ToArgb(), Color2 = HelperX.Argb2Color(128, 200, 200, 200), Size1 = 100 });
            _defaults.Add(StyleTypes.DrawingSymbol, new MarkStyle { Color1 = System.Drawing.Color.Orange.ToArgb(), Color2 = System.Drawing.Color.White.ToArgb(), Size1 = 100, Flagstyle = 1 });
            _defaults.Add(StyleTypes.DrawingLabel, new MarkStyle { Color1 = System.Drawing.Color.Black.ToArgb(), Color2 = System.Drawing.Color.White.ToArgb(), Size2 = 100 });

        }

        /// <summary>
        /// Drops every override, so each lookup falls back to the built-in table; a later
        /// ChangeDefaultStyle starts a new, empty override dictionary.
        /// </summary>
        public static void ResetUserStyles()
        {
            UserStyles = null;
        }
        /// <summary>
        /// Removes a single override so the slot reads its built-in style again; nothing happens
        /// when no override table exists or the slot has no entry.
        /// </summary>
        public static void ResetUserStyles(StyleTypes defaultstyletype)
        {
            if (UserStyles != null)
            {
                UserStyles.Remove(defaultstyletype);
            }
        }

        /// <summary>
        /// Holt einen Default-Style
        /// </summary>
        /// <param name="defaultstyletype"></param>
        /// <returns></returns>
        public static IMarkStyle GetDefaultStyle(StyleTypes defaultstyletype)
        {
            // An override wins over the built-in entry. Without either, the indexer below throws
            // KeyNotFoundException, for example for StyleTypes.None.
            if (UserStyles != null)
            {
                if (UserStyles.ContainsKey(defaultstyletype))
                {
                    return UserStyles[defaultstyletype];
                }
            }

            return _defaults[defaultstyletype];
        }

        /// <summary>
        /// Ändert den Standard-Style
        /// </summary>
        /// <param name="drawingentitytype"></param>
        /// <param name="style"></param>
        public static void SetDefaultStyle(DrawingEntityType drawingentitytype, IMarkStyle style)
        {
            // The cast throws InvalidCastException when style does not also implement IMark;
            // because mark is typed as IMark, the IMark overload of ChangeDefaultStyle handles
            // each branch.
            IMark mark = (IMark)style;

            // The mapping matches GetDefaultStyle(DrawingEntityType) case by case, so a style set
            // here for an entity type is what that getter returns for it. Polygon, Rectangle,
            // Circle and Ellipse share DrawingArea, MarkY and Symbol both write DrawHighlight, and
            // unlisted types land on DrawingLine.
            switch (drawingentitytype)
            {
                case DrawingEntityType.Polyline:
                    DefaultStyles.ChangeDefaultStyle(DefaultStyles.StyleTypes.DrawingLine, mark);
                    break;
                case DrawingEntityType.Polygon:
                case DrawingEntityType.Rectangle:
                case DrawingEntityType.Circle:
                case DrawingEntityType.Ellipse:
                    DefaultStyles.ChangeDefaultStyle(DefaultStyles.StyleTypes.DrawingArea, mark);
                    break;
                case DrawingEntityType.MarkY:
                    DefaultStyles.ChangeDefaultStyle(DefaultStyles.StyleTypes.DrawHighlight, mark);
                    break;
                case DrawingEntityType.Symbol:
                    DefaultStyles.ChangeDefaultStyle(DefaultStyles.StyleTypes.DrawHighlight, mark);
                    break;
                case DrawingEntityType.Text:
                    DefaultStyles.ChangeDefaultStyle(DefaultStyles.StyleTypes.DrawingLabel, mark);
                    break;
                default:
                    DefaultStyles.ChangeDefaultStyle(DefaultStyles.StyleTypes.DrawingLine, mark);
                    break;
            }
        }

        /// <summary>
        /// Holt den Standard-Style zum Draw-Typ
        /// </summary>
        /// <param name="drawingentitytype"></param>
        /// <returns></returns>
        public static IMarkStyle GetDefaultStyle(DrawingEntityType drawingentitytype)
        {
            // Each branch goes through GetDefaultStyle(StyleTypes), so user overrides win here as
            // well.
            switch (drawingentitytype)
            {
                case DrawingEntityType.Polyline:
                    return GetDefaultStyle(StyleTypes.DrawingLine);
                case DrawingEntityType.Polygon:
                case DrawingEntityType.Rectangle:
                case DrawingEntityType.Circle:
                case DrawingEntityType.Ellipse:
                    return DefaultStyles.GetDefaultStyle(StyleTypes.DrawingArea);
                case DrawingEntityType.MarkY:
                    return GetDefaultStyle(StyleTypes.DrawHighlight);
                case DrawingEntityType.Symbol:
                    return GetDefaultStyle(StyleTypes.DrawHighlight);
                case DrawingEntityType.Text:
                    return GetDefaultStyle(StyleTypes.DrawingLabel);
                default:
                    return GetDefaultStyle(StyleTypes.DrawingLine);
            }
        }

        /// <summary>
        /// Wendet einen gültigen DefaultStyle auf ein Objekt an
        /// </summary>
        /// <param name="defaultstyletype"></param>
        /// <param name="mark"></param>
        public static void ApplyDefaultStyle(StyleTypes defaultstyletype, IMark mark)
        {
            // The guard checks only the built-in table: a slot with an override but no built-in
            // entry, such as DrawngBase, is left unapplied, and nothing happens before
            // InitDefaultStyles. When the slot passes, the override, if there is one, is what gets
            // copied onto the mark.
            if (_defaults == null || !_defaults.ContainsKey(defaultstyletype))
            {
                return;
            }

            StyleExtensions.CopyStyleToMark(DefaultStyles.GetDefaultStyle(defaultstyletype), mark);
        }

        /// <summary>
        /// Wendet einen gültigen DefaultStyle auf ein Objekt an
        /// </summary>
        /// <param name="mark"></param>
        public static void ApplyDefaultStyle(IMark mark)
        {
            // The slot comes from the mark's datatype via FromDatatype, so a Track gets TrackStyle
            // and an unmapped datatype gets WaypointStyle.
            DefaultStyles.ApplyDefaultStyle(FromDatatype(DbHelper.Datatype(mark)), mark);
        }

        /// <summary>
        /// Wendet falls nötig einen DefaultStyle auf ein IMarkStyle an
        /// </summary>
        /// <param name="markstyle"></param>
        public static void ApplyDefaultStyleIfMissing(IMarkStyle markstyle)
        {
            if (markstyle == null)
            {
                return;
            }

            // Only a style whose IsProperInit returns false is touched; the cast to IMark throws
            // InvalidCastException if the object does not implement IMark.
            if (markstyle.IsProperInit() == false)
            {
                DefaultStyles.ApplyDefaultStyle((IMark)markstyle);
            }
        }

        /// <summary>
        /// Wendet falls nötig einen DefaultStyle auf ein IMarkEx an
        /// </summary>
        /// <param name="markex"></param>
        public static void ApplyDefaultStyleIfMissing(IMarkEx markex)
        {
            if (markex?.Mark == null)
            {
                return;
            }

            // Uses the datatype stored on the wrapper rather than deriving it from the mark. The
            // mark is saved only when its Id is positive; with an Id of 0 or less the new style
            // stays in memory only.
            if ((markex.Mark as IMarkStyle).IsProperInit() == false)
            {
                DefaultStyles.ApplyDefaultStyle(FromDatatype(markex.Datatype), markex.Mark);
                if (markex.Mark.Id > 0)
                {
                    markex.Save(false);
                }
            }
        }

        /// <summary>
        /// Gets the default route waypoint symbol
        /// </summary>
        public static string DefaultRwpSymbol { get { return DefaultStyles.GetDefaultStyle(StyleTypes.RouteWpStyle).Symbol; } }

        /// <summary>
        /// Ändert einen Default-Style (nur In-Memory)
        /// </summary>
        /// <param name="defaultstyletype"></param>
        /// <param name="markstyle"></param>
        public static void ChangeDefaultStyle(StyleTypes defaultstyletype, IMark markstyle)
        {
            // The override table is created lazily, so changing a style works even after
            // InitDefaultStyles got null or ResetUserStyles() cleared the table.
            if (DefaultStyles.UserStyles == null)
            {
                DefaultStyles.UserStyles = new Dictionary<StyleTypes, IMarkStyle>();
            }

            // None here means the slot is derived from the mark: a RouteWP mark, for instance,
            // becomes a RouteWpStyle override.
            if (defaultstyletype == StyleTypes.None)
            {
                defaultstyletype = FromDatatype(DbHelper.Datatype(markstyle));
            }

            // A new MarkStyle is built from the mark and stored, replacing any earlier override
            // for the slot; the cast throws if the mark is not also an IMarkStyle.
            DefaultStyles.UserStyles[defaultstyletype] = new MarkStyle((IMarkStyle)markstyle);
        }

        /// <summary>
        /// Ändert einen Default-Style (nur In-Memory)
        /// </summary>
        /// <param name="defaultstyletype"></param>
        /// <param name="markstyle"></param>
        public static void ChangeDefaultStyle(StyleTypes defaultstyletype, IMarkStyle markstyle)
        {
            // Unlike the IMark overload, this one cannot resolve None to a slot, so the call is
            // ignored.
            if (defaultstyletype == StyleTypes.None)
            {
                return;
            }

            if (DefaultStyles.UserStyles == null)
            {
                DefaultStyles.UserStyles = new Dictionary<StyleTypes, IMarkStyle>();
            }

            DefaultStyles.UserStyles[defaultstyletype] = new MarkStyle(markstyle);
        }

        /// <summary>
        /// Ändert einen Default-Style nur In-Memory (wird erst mit SaveProject persistiert)
        /// </summary>
        /// <param name="mark"></param>
        public static void ChangeDefaultStyle(IMark mark)
        {
            // Passing None makes the IMark overload derive the slot from the mark's datatype.
            DefaultStyles.ChangeDefaultStyle(DefaultStyles.StyleTypes.None, mark);
        }

        /// <summary>
        /// Erzeugt ein neues Mark und vergibt einen Stil
        /// </summary>
        /// <param name="styletype"></param>
        /// <returns></returns>
        public static IMark CreateMark(StyleTypes styletype)
        {
            IMark mark;

            // Only waypoint, route waypoint, route and track slots produce a mark; any other slot,
            // such as PhotoStyle or a drawing style, returns null without applying anything. For
            // example, MobStyle yields a new Waypoint carrying the MobStyle look.
            switch (styletype)
            {
                case StyleTypes.WaypointStyle:
                case StyleTypes.PoiStyle:
                case StyleTypes.SharedIconStyle:
                case StyleTypes.MobStyle:
                    mark = new Waypoint();
                    break;

                case StyleTypes.RouteStartWpStyle:
                case StyleTypes.RouteWpStyle:
                case StyleTypes.RouteDestinationWpStyle:
                case StyleTypes.RouteWpStyleGarminShp:
                    mark = new RouteWaypoint();
                    break;

                case StyleTypes.RouteStyle:
                case StyleTypes.ActiveRouteStyle:
                    mark = new Route();
                    break;

                case StyleTypes.SharedTracklogStyle:
                case StyleTypes.TracklogStyle:
                case StyleTypes.TrackStyle:
                    mark = new Track();
                    break;

                default:
                    return null;
            }

            ApplyDefaultStyle(styletype, mark);
            return mark;
        }

        /// <summary>
        /// Maps five datatypes to their slots; any other datatype, such as Map or Database, falls
        /// back to WaypointStyle instead of failing.
        /// </summary>
        private static StyleTypes FromDatatype(EnumsConsts.eDatatypes datatype)
        {
            switch (datatype)
            {
                case EnumsConsts.eDatatypes.Poi:
                    return StyleTypes.PoiStyle;
                case EnumsConsts.eDatatypes.Waypoint:
                    return StyleTypes.WaypointStyle;
                case EnumsConsts.eDatatypes.RouteWP:
                    return StyleTypes.RouteWpStyle;
                case EnumsConsts.eDatatypes.Track:
                    return StyleTypes.TrackStyle;
                case EnumsConsts.eDatatypes.Route:
                    return StyleTypes.RouteStyle;
            }

            return StyleTypes.WaypointStyle;
        }
    }
}
