using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using LanraVia.Db;
using LanraVia.Geo;

namespace LanraVia.Navi
{
    /// <summary>Position: along the route's track; Course: straight on from the current position.</summary>
    public enum SimulatorMode { Position, Course }

    /// <summary>
    /// Simulated GPS: moves a position along a route's track (or by course) at a speed, once per
    /// second while running or one step per OneShot, and reports each position.
    /// </summary>
    public class Simulator : IDisposable
    {
        /// <summary>Speed at SpeedFactor 1, km/h.</summary>
        public const double BaseSpeedKmh = 50;
        const int StepMilliseconds = 1000;

        readonly List<Coordinate> _points;
        readonly double[] _meters;
        readonly object _lock = new object();
        Coordinate _location;
        double _position;
        Timer _timer;

        public event Action<Coordinate> OnSimulatedLocation;

        public SimulatorMode Mode { get; set; } = SimulatorMode.Position;
        /// <summary>Multiple of BaseSpeedKmh; negative moves backwards along the route.</summary>
        public double SpeedFactor { get; set; } = 1;
        /// <summary>The resulting speed in km/h.</summary>
        public double Speed => SpeedFactor * BaseSpeedKmh;
        public double Course { get; set; }
        public int CountPoints => _points.Count;

        public Simulator(RouteEx route, Coordinate start)
        {
            _points = route.Track.SelectMany(s => s).Select(p => p.Coordinate).ToList();
            _meters = new double[_points.Count];
            for (int i = 1; i < _points.Count; i++)
                _meters[i] = _meters[i - 1] + Calculations.CalcDistanceMeter(_points[i - 1], _points[i]);
            _location = Coordinate.IsCoordinateOk(start) ? start.Clone() : _points.FirstOrDefault()?.Clone();
        }

        /// <summary>The index of the track point reached; setting it jumps there.</summary>
        public int Position
        {
            get { return PointIndex(_position); }
            set
            {
                if (_points.Count == 0) return;
                lock (_lock) _position = _meters[Math.Max(0, Math.Min(value, _points.Count - 1))];
                Send(AlongTrack());
            }
        }

        public bool IsRunning
        {
            get { return _timer != null; }
            set
            {
                if (value && _timer == null)
                    _timer = new Timer(s => OneShot(), null, StepMilliseconds, StepMilliseconds);
                else if (!value && _timer != null)
                {
                    _timer.Dispose();
                    _timer = null;
                }
            }
        }

        /// <summary>Reports the start: the first track point, or in course mode the start position.</summary>
        public void Start()
        {
            Send(Mode == SimulatorMode.Position && _points.Count > 0 ? AlongTrack() : _location);
        }

        /// <summary>Moves on by one step (one second at Speed).</summary>
        public void OneShot()
        {
            Coordinate next;
            lock (_lock)
            {
                double meters = Speed / 3.6 * StepMilliseconds / 1000;
                if (Mode == SimulatorMode.Course || _points.Count == 0)
                {
                    next = Calculations.CalcPointDistCourse(_location, meters, Course);
                    next.Course = Course;
                    next.Speed = Math.Abs(Speed);
                }
                else
                {
                    _position = Math.Max(0, Math.Min(_position + meters, _meters[_meters.Length - 1]));
                    next = AlongTrack();
                }
            }
            Send(next);
        }

        int PointIndex(double meters)
        {
            int i = Array.BinarySearch(_meters, meters);
            if (i < 0) i = ~i - 1;
            return Math.Max(0, Math.Min(i, _points.Count - 1));
        }

        /// <summary>The point at the current distance, between two track points.</summary>
        Coordinate AlongTrack()
        {
            int i = PointIndex(_position);
            var a = _points[i];
            var b = i + 1 < _points.Count ? _points[i + 1] : a;
            double leg = i + 1 < _points.Count ? _meters[i + 1] - _meters[i] : 0;
            double f = leg > 0 ? (_position - _meters[i]) / leg : 0;
            var c = new Coordinate(a.Latitude + (b.Latitude - a.Latitude) * f, a.Longitude + (b.Longitude - a.Longitude) * f);
            c.Altitude = a.Altitude + (b.Altitude - a.Altitude) * f;
            c.Course = b == a ? Course : Speed < 0 ? Calculations.CalcCourse(b, a) : Calculations.CalcCourse(a, b);
            c.Speed = Math.Abs(Speed);
            c.More.Pos = i;
            return c;
        }

        void Send(Coordinate c)
        {
            if (c == null) return;
            c.Datetime = DateTime.UtcNow;
            _location = c;
            Course = c.Course;
            OnSimulatedLocation?.Invoke(c);
        }

        public void Dispose()
        {
            IsRunning = false;
        }
    }
}
