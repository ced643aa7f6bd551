/*
 * Builds a Mercator projection, spherical or ellipsoidal, from a proj4 text and places it on a map
 * image. The text is split into key/value pairs, and the semi-axes, central meridian, scale and
 * false origin are read with WGS84 defaults. The first calibration point fixes the pixel offsets,
 * one projection unit per pixel. LatLon2XY then projects, clamps and shifts, turning y so it grows
 * downwards.
 */
using LanraVia.Geo;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace LanraVia.Maps.Projection
{
    /// <summary>
    /// A projection from a proj4 definition (Mercator, spherical or on an ellipsoid) placed on a map
    /// image by its calibration.
    /// </summary>
    public class Proj4 : IMapProjection
    {
        private readonly double _a, _e, _lon0, _k0, _x0, _y0;
        private readonly double _maxExtent;
        private readonly double _offsetX, _offsetY;

        public LocationArea ValidGeoArea { get; set; }

        /// <summary>
        /// maxextent limits the projected values (in projection units, to either side of the
        /// origin), which keeps the poles finite in Mercator.
        /// </summary>
        public Proj4(CalibrationInfo calibration, double maxextent)
        {
            var p = Parse(calibration.ProjParams);
            if (!p.TryGetValue("proj", out string proj) || proj != "merc")
                throw new NotSupportedException("Projection not supported: " + calibration.ProjParams);

            _a = Number(p, "a", 6378137.0);
            double b = Number(p, "b", 6356752.314245);
            // Equal axes give eccentricity 0, the spherical case; Math.Max keeps the root defined
            // when b exceeds a.
            _e = Math.Sqrt(Math.Max(0, 1 - b * b / (_a * _a)));
            _lon0 = Number(p, "lon_0", 0) * Math.PI / 180;
            // k_0 is taken first, then k, then 1.
            _k0 = Number(p, "k_0", Number(p, "k", 1));
            _x0 = Number(p, "x_0", 0);
            _y0 = Number(p, "y_0", 0);
            _maxExtent = maxextent;

            // ScaleFactor1: one projection unit per pixel, placed by the first calibration point
            var cp = calibration.CalibrationPoints[0];
            double gx = cp.Position.X, gy = cp.Position.Y;
            if (calibration.CalPointsAreLatLon)
                Project(cp.Position.Y, cp.Position.X, out gx, out gy);
            _offsetX = cp.Pixel.X - gx;
            // Pixel x = projected x + _offsetX and pixel y = _offsetY − projected y. Example:
            // pixel (100, 200) at projected (5000, 3000) gives offsets −4900 and 3200, so
            // projected (5010, 3020) lands on pixel (110, 180).
            _offsetY = cp.Pixel.Y + gy;
        }

        public void LatLon2XY(double lat, double lon, out double x, out double y)
        {
            Project(lat, lon, out double px, out double py);
            x = px + _offsetX;
            y = _offsetY - py;
        }

        private void Project(double lat, double lon, out double x, out double y)
        {
            double phi = lat * Math.PI / 180;
            x = _a * _k0 * (lon * Math.PI / 180 - _lon0) + _x0;
            double esin = _e * Math.Sin(phi);
            // Ellipsoidal Mercator northing; toward the poles the tangent grows without bound,
            // which the clamping below limits to ±maxExtent.
            y = _a * _k0 * Math.Log(Math.Tan(Math.PI / 4 + phi / 2) * Math.Pow((1 - esin) / (1 + esin), _e / 2)) + _y0;
            x = Math.Max(-_maxExtent, Math.Min(_maxExtent, x));
            y = Math.Max(-_maxExtent, Math.Min(_maxExtent, y));
        }

        private static Dictionary<string, string> Parse(string projparams)
        {
            var dict = new Dictionary<string, string>();
            foreach (var part in (projparams ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // "+a=6378137" gives key "a" with value "6378137"; "+no_defs" gives an empty
                // value; a repeated key keeps its last value.
                var kv = part.TrimStart('+').Split(new[] { '=' }, 2);
                dict[kv[0]] = kv.Length > 1 ? kv[1] : "";
            }
            return dict;
        }

        private static double Number(Dictionary<string, string> p, string key, double defaultvalue)
        {
            // A missing or unparsable value falls back to the default.
            return p.TryGetValue(key, out string v) && double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : defaultvalue;
        }
    }
}
