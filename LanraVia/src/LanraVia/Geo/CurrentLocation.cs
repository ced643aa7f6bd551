/*
 * Holds the current GPS fix and turns each accepted change into notifications, distance totals,
 * tracklog points and periodic location sharing. The Location setter is the main entry: it filters
 * tiny moves, works out inclination and travelled distance against the previous accepted fix, and
 * raises OnNewLocation at most every 750 ms. When tracklogging is on, it appends trackpoints
 * through Viewmodel. When sharing is on, a timer uploads the newest fix through the REST client.
 * IsFirstpoint is shared state that marks the next trackpoint as a segment start and keeps a jump
 * out of the distance total.
 */
using LanraVia.Db;
using LanraVia.Live.Azure;
using System;
using System.Linq;
using System.Threading;

namespace LanraVia.Geo
{
    public class CurrentLocation
    {
        /// <summary>
        /// Must be assigned before any tracklog point is added, since AddPosToTracklog dereferences
        /// it without a check.
        /// </summary>
        public Db.ViewModel Viewmodel;
        
        private AppSettings _settings;
        public double DistanceTravelledMeter { get; set; }
        private System.Threading.Timer _shareTimer;
        private int _timerIntervall;

        private AzureRestClient _shareClient;
        /// <summary>
        /// Created lazily on first use and then reused for every share upload.
        /// </summary>
        public AzureRestClient ShareClient{ get {
                if (_shareClient == null)
                    _shareClient = new AzureRestClient();
                return _shareClient; }
        }

        /// <summary>
        /// Negative values are the non-working states; only Ok and Mock, plus Importing, let IsOk
        /// return true.
        /// </summary>
        public enum eStatus
        {
            Importing = -4,
            Disabled = -3,
            Mock = -2,
            Error = -1,
            Unknown = 0,
            NoData = 1,
            Connecting = 2,
            Ok = 3
        }

        public delegate void LocationSharedDelegate();
        public event LocationSharedDelegate OnLocationShared;
        public delegate void NewLocationDelegate(Coordinate newlocation);
        public event NewLocationDelegate OnNewLocation;
        public delegate void NewStatusDelegate(eStatus newstatus);
        public event NewStatusDelegate OnNewStatus;

        public delegate void NewTrackpointSavedDelegate(Trackpoint trp);
        public event NewTrackpointSavedDelegate OnNewTrackpointSaved;

        public delegate void NewTracklogCreatedDelegate(TrackEx trackex);
        public event NewTracklogCreatedDelegate OnNewTracklogCreated;

        /// <summary>
        /// Returns -1 when either the current fix or the argument fails the coordinate check,
        /// otherwise metres.
        /// </summary>
        public double Distance(Coordinate coo)
        {
            if (!Coordinate.IsCoordinateOk(_location) || !Coordinate.IsCoordinateOk(coo))
                return -1;
            return Calculations.CalcDistanceMeter(_location, coo);
        }

        private Coordinate _location, _newlocation,_lastloc;
        /// <summary>
        /// Time of the last OnNewLocation raise, used by SendCurrentLocation to throttle events.
        /// </summary>
        private DateTime _raisedNewLoacationEvent;
        private Trackpoint _lastTrp;
        private bool _isFirstpoint = true;
        public CurrentLocation(AppSettings Settings)
        {
            _settings = Settings;
            _location = Settings.MyLastLocation;
            _lastloc = _location;

            _status = eStatus.Unknown;
            Importing = false;
        }
        private eStatus _status;
        /// <summary>
        /// OnNewStatus fires only when the value actually changes, so setting the same status twice
        /// is silent.
        /// </summary>
        public eStatus Status
        {
            get { return _status; }
            set
            {
                if (_status != value)
                {
                    _status = value;
                    if (OnNewStatus != null)
                        OnNewStatus(_status);
                }
            }
        }

        /// <summary>
        /// Compass heading replaces the course only below speed 10, where the GPS course is
        /// presumably unreliable; events are throttled to one per 150 ms.
        /// </summary>
        public void SetHeadingMagneticNorth(double heading)
        {
            if (_location.Speed < 10)
            {
                _location.Course = heading;
                SendCurrentLocation("new heading", 150);
            }
        }
        /// <summary>
        /// Raises OnNewLocation only if more than min_delta ms passed since the last raise; with
        /// 750, a fix 500 ms after the previous event is not announced.
        /// </summary>
        private void SendCurrentLocation(string sender, double min_delta)
        {
            if ((DateTime.Now - _raisedNewLoacationEvent).TotalMilliseconds > min_delta)
            {
                _raisedNewLoacationEvent = DateTime.Now;
                if (OnNewLocation != null)
                    OnNewLocation(_location);
            }
        }

        public Coordinate Location
        {
            get { return _location; }
            set
            {
                // Null is ignored; a fix within 0.00001 of the current one only refreshes the
                // timestamp (else branch).
                if (value == null) return;

                if (!Coordinate.IsCoordinatesClose(_location, value, 0.00001))
                {
                    _location = Calculations.ShiftPointSpeedTime(value, 1);
                    // Without a usable fix the listeners are still told, but _lastloc, distance,
                    // tracklog and sharing are left untouched.
                    if (!IsOk)
                    {
                        SendCurrentLocation("new location", 750);
                        return;
                    }

                    double dist_m = Calculations.CalcDistanceMeter(_lastloc, _location);
                    // A jump over 10 km at over 300 m/s is treated as a restart, so it becomes a
                    // segment start and is not added to the distance.
                    if (dist_m > 10000 )// only when the distance was large, could be an update after resume
                    {
                        if (Calculations.CalSpeedMeterSec(_lastloc, _location, dist_m) > 300)
                            IsFirstpoint = true;

                        _location.More.Inclination = 0;
                    }
                    // Inclination in percent from altitude change over 1–1000 m; 105 m to 100 m
                    // over 50 m gives floor(5/50*100)=10, and a climb gives the same magnitude
                    // through Math.Abs.
                    if (dist_m < 1000 && dist_m > 1)
                    {
                        double height = _lastloc.Altitude - _location.Altitude;
                        _location.More.Inclination = (int)Math.Abs(Math.Floor((height / dist_m) * 100));
                    }
                    if (!IsFirstpoint)
                        DistanceTravelledMeter += dist_m;

                    _lastloc = _location;
                    _settings.MyLastLocation = _location;

                    SendCurrentLocation("new location", 750);

                    // TracklogResolutionNewPosition decides whether the fix is far enough on to
                    // deserve a new trackpoint.
                    if (_settings.TracklogActive && Calculations.TracklogResolutionNewPosition( _location, _settings.TracklogResolution))
                        AddPosToTracklog();

                    if (_settings.ShareMyLocation)
                    {
                        _newlocation = _location;
                        // The timer is created on the first shared fix and replaced when the
                        // interval setting changes; due time 0 fires it at once.
                        if (_shareTimer == null || _timerIntervall != _settings.ShareIntervallSeconds * 1000)
                        {
                            _timerIntervall = _settings.ShareIntervallSeconds * 1000;
                            _shareTimer = new Timer((status) => { UpdateAllShared(); }, null, 0, _timerIntervall);
                        }
                    }
                }
                else
                {
                    // Close fixes keep the old position but adopt the new time.
                    _location.Datetime = value.Datetime;
                }
            }
        }
        /// <summary>
        /// Runs on the timer thread; _newlocation is cleared only after a successful upload, so a
        /// failed share is retried on the next tick and nothing is sent when no new fix arrived.
        /// </summary>
        private async void UpdateAllShared()
        {
            if (_newlocation != null)
            {
                if (OnLocationShared != null)
                    OnLocationShared();

                string additional = _settings.ShareMessage;
                // The two listed IDs get the platform's debug app mode appended to the share
                // message.
                if (_settings.ShareMyID.ContainsCaseInvariant("tester_a") ||
                    _settings.ShareMyID.ContainsCaseInvariant("tester_b"))
                    additional += " "+ PlatformDependant.DebugAppMode;

                // The callback stores a new record id in settings so later uploads send it as
                // ShareMyUID.
                if (await ShareClient.ShareMyLocation(_settings.ShareMyUID, _newlocation, _settings.ShareMyID, _settings.SharedKeys, r => { if (r.NewRecordId != null) _settings.ShareMyUID = r.NewRecordId; }, additional))
                    _newlocation = null;

                if (OnLocationShared != null)
                    OnLocationShared();
            }
        }
        /// <summary>
        /// Builds a new visible "Start" waypoint from the current location on every read.
        /// </summary>
        public Waypoint ToWaypointStart
        {
            get
            {
                Waypoint wp = new Waypoint()
                {
                    Name = "Start",
                    Coordinate = Location,
                    Datetime = DateTime.UtcNow,
                    Visible = true
                };
                return wp;
            }
        }

        /// <summary>
        /// Turning on marks the next point as a segment start after the pause; turning off records
        /// one last point. Both add a point only with a usable fix.
        /// </summary>
        public bool TracklogActive
        {
            set
            {
                _settings.TracklogActive = value;
                if (value)
                {
                    IsFirstpoint = true; // it was paused for a period
                    if (IsOk)
                        AddPosToTracklog();
                }
                else
                {
                    IsFirstpoint = false;
                    if (IsOk)
                        AddPosToTracklog();
                }
            }
            
        }

        public bool IsFirstpoint
        {
            get { return _isFirstpoint; }
            set { _isFirstpoint = value; }
        }

        private void AddPosToTracklog()
        {
            // A new online track (e.g. a new day) invalidates the cached last point, so it is
            // reloaded from that track.
            if (Viewmodel.NeedNewOnlineTrack(_settings.GpsNewTracklogEachDay))
                _lastTrp = null;

            Track track = Viewmodel.GetOnlineTrack(_settings.ShareMyID, true);
            if (_lastTrp == null)
                _lastTrp = Viewmodel.GetTrackPoints(track).LastOrDefault();

            // The previous trackpoint is passed so the new one can be linked to it; IsFirstpoint
            // is then cleared so following points continue the segment.
            Trackpoint trp_new = Viewmodel.AddTrackPoint(track, Location, IsFirstpoint, true, _lastTrp);
            _lastTrp = trp_new;
            IsFirstpoint = false;

            OnNewTrackpointSaved?.Invoke(trp_new);
        }

        public bool Importing { get; set; }
        /// <summary>
        /// True only with GPS enabled, status Ok or Mock or importing, and a location that passes
        /// the coordinate check.
        /// </summary>
        public bool IsOk { get {
                if (_settings.GpsActive)
                {
                    if (Status == eStatus.Ok || Importing || Status == eStatus.Mock)
                        return Coordinate.IsCoordinateOk(Location);
                }
                return false;
             } }

        /// <summary>
        /// Bypasses the 750 ms throttle and does not update its timestamp.
        /// </summary>
        public void ResendCurrentLocation()
        {
            if (IsOk)
                OnNewLocation?.Invoke(_location);
        }
    }
}
