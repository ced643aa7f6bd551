using LanraVia.Geo;
using LanraVia.Maps.Projection;
using System;

namespace Brinorel.MapEngine
{
    /// <summary>
    /// The map viewport: center, zoom, rotation and size of the canvas in pixels. Its projected
    /// plane is the layers' one: spherical web Mercator in meters, 0/0 at the north-west corner of
    /// the world, y growing south. Pixel positions are those of the unrotated view; the rotation is
    /// applied when a recording is drawn (RenderResult.DrawPicture).
    /// </summary>
    public class CurrentView
    {
        const double TilePixels = 256;
        static readonly double WorldMeters = WebMercator.WorldProjected.Width;
        static readonly WebMercator Mercator = new WebMercator();

        readonly double _centerX, _centerY;

        /// <param name="zoom">Web tile zoom: at zoom z the world is 256 * 2^z device-independent pixels wide.</param>
        /// <param name="devicescale">Canvas pixels per device-independent pixel.</param>
        public CurrentView(Coordinate center, double zoom, float width, float height, double rotation = 0, double devicescale = 1)
        {
            Center = center;
            Zoom = zoom;
            Width = width;
            Height = height;
            Rotation = rotation;
            DeviceScale = devicescale;
            Mercator.LatLon2XY(center.Latitude, center.Longitude, out _centerX, out _centerY);
        }

        public Coordinate Center { get; }
        public double Zoom { get; }
        public int Level => (int)Math.Round(Zoom);
        public float Width { get; private set; }
        public float Height { get; private set; }
        /// <summary>Degrees clockwise the map is turned on the screen.</summary>
        public double Rotation { get; }
        public double DeviceScale { get; }

        /// <summary>Set while the view changes too fast for the layers to follow (e.g. during a gesture).</summary>
        public bool SkipViewHasChanged { get; set; }
        public bool Testing_SkipViewHasChanged { get; set; }

        public double MeterPerPixel => WorldMeters / (TilePixels * Math.Pow(2, Zoom) * DeviceScale);

        /// <summary>Meters per device-independent pixel: the resolution of the web tile zoom.</summary>
        public double ResolutionMeterPerPixel => MeterPerPixel * DeviceScale;

        /// <summary>Degrees of longitude per pixel.</summary>
        public double ResolutionDegreePerPixel => MeterPerPixel * 360 / WorldMeters;

        public bool IsValid => Width > 0 && Height > 0 && DeviceScale > 0 && !double.IsNaN(_centerX) && !double.IsNaN(_centerY) && !double.IsNaN(Zoom);

        /// <summary>
        /// The projected area of the view (North is the smaller y); when rotated, the box around
        /// the turned screen.
        /// </summary>
        public LocationArea CurrentAreaProjected
        {
            get
            {
                double rad = Rotation * Math.PI / 180, cos = Math.Abs(Math.Cos(rad)), sin = Math.Abs(Math.Sin(rad));
                double halfw = (Width / 2d * cos + Height / 2d * sin) * MeterPerPixel;
                double halfh = (Width / 2d * sin + Height / 2d * cos) * MeterPerPixel;
                return new LocationArea(_centerY - halfh, _centerX - halfw, _centerY + halfh, _centerX + halfw);
            }
        }

        /// <summary>
        /// The WGS84 area of the view, cut to the Mercator world.
        /// </summary>
        public LocationArea CurrentAreaWgs
        {
            get
            {
                var p = CurrentAreaProjected;
                ToLatLon(p.West, p.North, out double north, out double west);
                ToLatLon(p.East, p.South, out double south, out double east);
                return new LocationArea(north, west, south, east);
            }
        }

        public void ProjectedToPixelDouble(double x, double y, out double px, out double py)
        {
            px = (x - _centerX) / MeterPerPixel + Width / 2d;
            py = (y - _centerY) / MeterPerPixel + Height / 2d;
        }

        /// <summary>
        /// The position under a point of the (rotated) screen.
        /// </summary>
        public Coordinate PixelToCoordinate(double px, double py)
        {
            double rad = -Rotation * Math.PI / 180, dx = px - Width / 2d, dy = py - Height / 2d;
            double x = _centerX + (dx * Math.Cos(rad) - dy * Math.Sin(rad)) * MeterPerPixel;
            double y = _centerY + (dx * Math.Sin(rad) + dy * Math.Cos(rad)) * MeterPerPixel;
            ToLatLon(x, y, out double lat, out double lon);
            return new Coordinate(lat, lon);
        }

        /// <summary>
        /// The point of the (rotated) screen that shows the position.
        /// </summary>
        public void CoordinateToPixel(Coordinate coo, out double px, out double py)
        {
            Mercator.LatLon2XY(coo.Latitude, coo.Longitude, out double x, out double y);
            double rad = Rotation * Math.PI / 180, dx = (x - _centerX) / MeterPerPixel, dy = (y - _centerY) / MeterPerPixel;
            px = Width / 2d + dx * Math.Cos(rad) - dy * Math.Sin(rad);
            py = Height / 2d + dx * Math.Sin(rad) + dy * Math.Cos(rad);
        }

        /// <summary>
        /// True if a render result made for the other view can still be shown: same zoom and
        /// device scale, and its area covers this view.
        /// </summary>
        public bool StillOk(CurrentView other)
        {
            if (other == null || !other.IsValid || other.Zoom != Zoom || other.DeviceScale != DeviceScale)
                return false;

            LocationArea mine = CurrentAreaProjected, theirs = other.CurrentAreaProjected;
            return mine.North >= theirs.North && mine.South <= theirs.South && mine.West >= theirs.West && mine.East <= theirs.East;
        }

        public CurrentView Clone()
        {
            return (CurrentView)MemberwiseClone();
        }

        /// <summary>
        /// A copy with the same center and resolution, but width and height times factor.
        /// </summary>
        public CurrentView Clone(double factor)
        {
            var view = Clone();
            view.Width = (float)(Width * factor);
            view.Height = (float)(Height * factor);
            return view;
        }

        /// <summary>Pixels of the style (device-independent) in canvas pixels.</summary>
        public int WithDeviveScale(int pixel)
        {
            return (int)Math.Round(pixel * DeviceScale);
        }

        public float WithDeviveScale(double pixel)
        {
            return (float)(pixel * DeviceScale);
        }

        static void ToLatLon(double x, double y, out double lat, out double lon)
        {
            x = Math.Max(0, Math.Min(WorldMeters, x));
            y = Math.Max(0, Math.Min(WorldMeters, y));
            lon = x / WorldMeters * 360 - 180;
            lat = (2 * Math.Atan(Math.Exp(Math.PI * (1 - 2 * y / WorldMeters))) - Math.PI / 2) * 180 / Math.PI;
        }
    }
}
