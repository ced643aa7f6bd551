/*
 * Shades the night side of the map. On each view change, the sun's zenith point for the current
 * UTC time gives the terminator curve. That curve is closed over the night pole into one filled
 * polygon and stored as the layer's render result. SubsolarPoint feeds ViewHasChanged, and nothing
 * is drawn when the base class reports no change.
 */
using Brinorel.MapEngine.Skia;
using LanraVia;
using LanraVia.Db;
using LanraVia.Maps.Projection;
using LanraVia.Qmv;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Brinorel.MapEngine.Layer
{
    /// <summary>
    /// Shades the half of the earth where it is night now, bounded by the day/night terminator.
    /// </summary>
    public class DayNightTerminatorLayer : VectorLayer
    {
        /// <summary>
        /// The mark that stands for this layer; LayerManager knows the layer by it.
        /// </summary>
        public static IMarkEx DayNightTerminatorMarkEx { get; } = new MapEx(new MapItem() { Name = "Day/Night", Flags = (int)MapItem.eFlags.Internal, Layer = 1000 }, null);

        static readonly SingleStyle NightStyle = new SingleStyle { Flagstyle = SingleStyle.FLAG_FILLEDAREA, Color = HelperX.Argb2Color(80, 0, 0, 40), Size = 1 };

        public DayNightTerminatorLayer()
        {
            MarkEx = DayNightTerminatorMarkEx;
            LayerExtentsWgs = WebMercator.World;
            _dontFindMe = true;
            DrawOrder = (int)LayerDrawOrder.Areas;
        }

        public override async Task<bool> ViewHasChanged(ITheNewMapControl mapcontrol, CurrentView view0, bool wantfullrefresh, CancellationToken cancellationtoken)
        {
            if (!await base.ViewHasChanged(mapcontrol, view0, wantfullrefresh, cancellationtoken))
                return false;

            // The declination's tangent used below keeps the sign of sunlat but at least 0.01° of
            // size, so the division in the loop never divides by zero at an equinox.
            SubsolarPoint(DateTime.UtcNow, out double sunlat, out double sunlon);
            // the sun's declination decides which pole lies in the night
            double tandecl = Math.Tan(Math.Max(Math.Abs(sunlat), 0.01) * Math.PI / 180) * (sunlat < 0 ? -1 : 1);
            // With the sun north of the equator the polygon closes over the south edge of the
            // Mercator world, otherwise over the north edge.
            double pole = WebMercator.World.North * (sunlat > 0 ? -1 : 1);

            var lll = new ListLatLon();
            // Steps of 2° give 181 terminator points, with both -180 and 180 included.
            for (int lon = -180; lon <= 180; lon += 2)
            {
                // Solves tan(lat) = -cos(lon - sunlon) / tan(declination). For example, with
                // sunlat 23.44 at lon = sunlon: atan(-1 / 0.4336) = atan(-2.306) = -66.56°.
                double lat = Math.Atan(-Math.Cos((lon - sunlon) * Math.PI / 180) / tandecl) * 180 / Math.PI;
                lll.Add(new LatLon(lat, lon));
            }
            // Going from 180 back to -180 along the pole edge closes the ring around the night
            // side.
            lll.Add(new LatLon(pole, 180));
            lll.Add(new LatLon(pole, -180));

            LatLonsToProjected(lll, out float[] x, out float[] y);
            var scene = new SceneElementsCollection();
            scene.AddElement(DrawOrder, x, y, NightStyle, null, null);

            // The old result is disposed before being replaced, and the view is cloned so later
            // changes to _currentView leave the stored one alone.
            RenderResult?.Dispose();
            RenderResult = new RenderResult { Scene = scene, CurrentView = _currentView.Clone() };
            IsDirty = false;
            return true;
        }

        /// <summary>
        /// Where the sun stands in the zenith (low-precision solar position, about 0.01°).
        /// </summary>
        static void SubsolarPoint(DateTime utc, out double lat, out double lon)
        {
            const double rad = Math.PI / 180;
            // n counts days from the J2000 epoch, to which the constants below refer.
            double n = (utc - new DateTime(2000, 1, 1, 12, 0, 0, DateTimeKind.Utc)).TotalDays;
            double meanlon = 280.460 + 0.9856474 * n;
            double anomaly = (357.528 + 0.9856003 * n) * rad;
            double ecliptic = (meanlon + 1.915 * Math.Sin(anomaly) + 0.020 * Math.Sin(2 * anomaly)) * rad;
            double obliquity = (23.439 - 0.0000004 * n) * rad;

            lat = Math.Asin(Math.Sin(obliquity) * Math.Sin(ecliptic)) / rad;
            double rightascension = Math.Atan2(Math.Cos(obliquity) * Math.Sin(ecliptic), Math.Cos(ecliptic)) / rad;
            double siderealtime = 280.46061837 + 360.98564736629 * n;
            // Folds any angle into [-180, 180). For example, -200 % 360 = -200, plus 540 = 340, %
            // 360 = 340, minus 180 = 160.
            lon = ((rightascension - siderealtime) % 360 + 540) % 360 - 180;
        }
    }
}
