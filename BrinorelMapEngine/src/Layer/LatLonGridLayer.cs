/*
 * Builds a scene of meridians and parallels for the current view, each line labelled with its
 * degrees and a hemisphere letter. On each view change the base class first decides whether to
 * redraw at all. A spacing is then picked from a fixed table, lines are laid over twice the
 * visible area, and every line becomes a line element plus a label element. The new scene replaces
 * the previous RenderResult unless the pass was cancelled first.
 */
using Brinorel.MapEngine.Skia;
using LanraVia;
using LanraVia.Db;
using LanraVia.Maps.Projection;
using LanraVia.Qmv;
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Brinorel.MapEngine.Layer
{
    /// <summary>
    /// Draws lines of equal latitude and longitude, spaced so that a few cross the screen, each
    /// labelled with its degrees.
    /// </summary>
    public class LatLonGridLayer : VectorLayer
    {
        /// <summary>
        /// The mark that stands for this layer; LayerManager knows the layer by it.
        /// </summary>
        public static IMarkEx LatLonGridLayerMarkEx { get; } = new MapEx(new MapItem() { Name = "Lat/Lon grid", Flags = (int)MapItem.eFlags.Internal, Layer = 1000 }, null);

        /// <summary>
        /// Ordered coarse to fine; the first entry that gives at least 4 lines across the view
        /// width wins. Example: a view 25° wide gives 25/30 and 25/10 below 4, then 25/5 = 5, so
        /// step 5.
        /// </summary>
        static readonly double[] Steps = { 30, 10, 5, 2, 1, 0.5, 0.2, 0.1, 0.05, 0.02, 0.01, 0.005, 0.002, 0.001 };

        /// <summary>
        /// Shared by every line and label of every instance.
        /// </summary>
        static readonly SingleStyle LineStyle = new SingleStyle { Flagstyle = SingleStyle.FLAG_LINE, Color = HelperX.Argb2Color(160, 90, 90, 90), Size = 1 };
        static readonly SingleStyle LabelStyle = new SingleStyle { Flagstyle = SingleStyle.FLAG_LABEL, Color = HelperX.ColorBlack, Color2 = HelperX.ColorWhite, Size = 10 };

        public LatLonGridLayer()
        {
            MarkEx = LatLonGridLayerMarkEx;
            LayerExtentsWgs = WebMercator.World;
            _dontFindMe = true;
            // Labels take DrawOrder + 1 in AddElement, so each label has a draw order one above
            // its lines.
            DrawOrder = (int)LayerDrawOrder.Lines;
        }

        public override async Task<bool> ViewHasChanged(ITheNewMapControl mapcontrol, CurrentView view0, bool wantfullrefresh, CancellationToken cancellationtoken)
        {
            if (!await base.ViewHasChanged(mapcontrol, view0, wantfullrefresh, cancellationtoken))
                return false;

            // at least 4 lines across the screen, made for twice the screen so panning shows lines
            double step = Steps.FirstOrDefault(s => _currentView.CurrentAreaWgs.WidthInDegrees / s >= 4);
            // FirstOrDefault yields 0 when no step qualifies (views narrower than 0.004°), so the
            // finest step is used instead of dividing by zero.
            if (step == 0)
                step = Steps.Last();

            var view = _currentView.Clone(2);
            var area = view.CurrentAreaWgs;
            var scene = new SceneElementsCollection();

            // Ceiling of West/step times step is the first multiple of step at or east of the west
            // edge. Example: West = -7.3, step 5 gives ceiling(-1.46) = -1, so the first meridian
            // is at -5.
            for (double lon = Math.Ceiling(area.West / step) * step; lon <= area.East; lon += step)
                AddLine(scene, new[] { area.North, (area.North + area.South) / 2, area.South }, new[] { lon, lon, lon }, lon, "E", "W");

            for (double lat = Math.Ceiling(area.South / step) * step; lat <= area.North; lat += step)
                AddLine(scene, new[] { lat, lat, lat }, new[] { area.West, (area.West + area.East) / 2, area.East }, lat, "N", "S");

            // Checked before touching RenderResult, so a cancelled pass leaves the previous scene
            // in place.
            if (cancellationtoken.CheckCancelRequested("latlongrid set renderresult"))
                return false;

            RenderResult?.Dispose();
            RenderResult = new RenderResult { Scene = scene, CurrentView = view };
            IsDirty = false;
            return true;
        }

        /// <summary>
        /// A line through three points; its label sits on the middle one.
        /// </summary>
        void AddLine(SceneElementsCollection scene, double[] lats, double[] lons, double degrees, string positive, string negative)
        {
            var lll = new ListLatLon();
            for (int i = 0; i < lats.Length; i++)
                lll.Add(new LatLon(lats[i], lons[i]));
            // Converts the points into the x and y arrays the scene elements take.
            LatLonsToProjected(lll, out float[] x, out float[] y);

            // Rounding removes residue from adding step over and over, e.g. 0.1 + 0.2 giving
            // 0.30000000000000004, and the format then prints "0.3". A value of -5 on a meridian
            // reads "5°W"; 0 gets no letter.
            degrees = Math.Round(degrees, 6);
            string label = Math.Abs(degrees).ToString("0.###", CultureInfo.InvariantCulture) + "°" + (degrees > 0 ? positive : degrees < 0 ? negative : "");

            scene.AddElement(DrawOrder, x, y, LineStyle, null, null);
            scene.AddElement(DrawOrder + 1, x, y, LabelStyle, label, null);
        }
    }
}
