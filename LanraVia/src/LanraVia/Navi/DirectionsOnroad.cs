/*
 * Turns each GPS fix into on-road guidance for a precomputed route. The constructor prepares the
 * track's cumulative distances, times and trackpoint-to-maneuver lookup, and NewLocation then
 * drives every update. NextCalc uses dist2track_nav to snap the fix onto the track, or to flag the
 * route as lost, and then derives distances and seconds to the next maneuver and to the
 * destination. NewLocation then picks speech via SetAnweisungSpeech and Translate, decides on an
 * immediate recalc and sets zoom and display texts. All results go into the shared NaviStatus,
 * whose speech flags and lost counter carry over between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using LanraVia.Db;
using LanraVia.Geo;
using LanraVia.Localization;

namespace LanraVia.Navi {

    public class DirectionsOnroad : IDirections {
        /// <summary>
        /// These are static, so the last automatic recalc time and place are shared by all
        /// instances and carry over to a new instance built for a recalculated route. Starting at
        /// the default DateTime makes the first elapsed time huge, so the time checks do not hold
        /// back the first recalc.
        /// </summary>
        static DateTime _lastRecalcTime = new DateTime();
        static Coordinate _lastRecalcPoint = new Coordinate();

        Segment          _track;
        List<RouteWaypoint> _maneuvers;
        NaviStatus       _status;
        bool             _hasTime;
        /// <summary>
        /// This is the off-route threshold in meters. A fix farther than this from the track is off
        /// the route, and a lost fix must also be this far from the last recalc point before
        /// another recalc is requested.
        /// </summary>
        float Q__Settings__assi_gpsonline__offroutemeter = 30;

        int _minLevel = 0;
        RouteWaypoint _currentManeuver;
        /// <summary>
        /// This is the maneuver index that was next when the autozoom area width was set. The width
        /// is cleared only once a later maneuver becomes next.
        /// </summary>
        int autozoommanoeverindex;

        /// <summary>
        /// The track recalculations run first because NextCalc reads the TotalMeters, TotalSeconds
        /// and GetNextRwpIdx data they fill. OffroadNavi is cleared because this class guides along
        /// the road track.
        /// </summary>
        public DirectionsOnroad(Segment track, List<RouteWaypoint> maneuvers, NaviStatus status) {
            _maneuvers = maneuvers;
            _track     = track;

            _track.RecalcDistanceCourse();
            _track.RecalcTimes(_maneuvers);
            _track.RecalcTrpIdx2RwpIdx(_maneuvers);

            _status = status;
            _status.OffroadNavi = false;

            // Route times are used only if the last trackpoint has positive cumulative seconds. An
            // empty track gives 0, so DestSeconds then stays 0.
            _hasTime = (_track.LastOrDefault()?.TotalSeconds??0) > 0;

            // Route totals come from the last maneuver's cumulative values. With a null or empty
            // list the status keeps its previous totals.
            if(_maneuvers?.Count > 0) {
                _status.TotalDistMeter = _maneuvers[_maneuvers.Count-1].TotalMeters;
                _status.TotalSeconds   = _maneuvers[_maneuvers.Count-1].TotalSeconds;
            }
        }

        /// <summary>
        /// Does nothing on an empty track. Otherwise it needs a non-empty maneuver list, because it
        /// indexes the maneuver at NextManeuverIndex. NextCalc must run first, because speech, the
        /// recalc check, zoom and the texts all read what it writes.
        /// </summary>
        public void NewLocation(Coordinate  newlocation) {
            if(_track.Count == 0) return;

            NextCalc(newlocation);
            newlocation.More.Pos = _status.NextTrpIndex;

            if(!_status.DontTalk) SetAnweisungSpeech((float)newlocation.Speed);

            CheckNeedImmidiateAutoRecalc(newlocation);

            // The minimum zoom follows the remaining destination distance, capped at 18. It later
            // lifts the speed-based zoom to at least this level.
            _status.MinAutozoom = LanraVia.Tiles.TileLevel.GetTileLevelMeter(_status.DestDistMeter);
            if(_status.MinAutozoom > 18) _status.MinAutozoom = 18;

            var speed = newlocation.Speed;

            // Under 10 s to a maneuver, or while the matched index is 0, the zoom is tight.
            // Otherwise speed in km/h picks the level: 60 gives 15, 120 gives 13, and 130 or more
            // gives 12.
            if(_status.NextSeconds < 10 || _status.NextTrpIndex == 0) {
                _status.Autozoom = speed<50 ? 18 : 17;
            }
            else {
                _status.Autozoom = speed<10 ? 18 : (speed<30 ? 17 : (speed<50 ? 16 : (speed<70 ? 15 : (speed<100 ? 14 : (speed<130 ? 13 : 12)))));
            }

            if(_status.Autozoom < _status.MinAutozoom) _status.Autozoom = _status.MinAutozoom;

            // The width is set once per approach: twice the distance to the maneuver, but at least
            // 150 m. For example, 60 m gives 150 and 120 m gives 240.
            if(_status.NextSeconds < 10) {
                if(_status.AutozoomAreaWidth == 0) {
                    _status.AutozoomAreaWidth = Math.Max(_status.NextDistMeter*2, 150);
                    autozoommanoeverindex = _status.NextManeuverIndex;
                }
            }
            else if((speed>5 && _status.NextManeuverIndex>autozoommanoeverindex) || _status.LostRoute) {
                // Cleared above 5 km/h once a later maneuver is next, or when the route is lost,
                // so the next approach can set a new width.
                _status.AutozoomAreaWidth = 0;
            }

            _status.RoundaboutExit = _maneuvers[_status.NextManeuverIndex].ManeuverRoundaboutExit;
            _status.NextDirectionText = _currentManeuver.Info;

            _status.NextInfo1 =        Units.ToStringSpeed(newlocation.Speed, false, false);
            _status.NextInfo2 =        Units.ToStringDuration(_status.NextSeconds, true);
            _status.NextInfo3 =        Units.ToStringDist(_status.NextDistMeter, false, true);

            // Shown only while the destination is farther than the next maneuver, so the same
            // figure is not shown twice near the end.
            if(_status.DestDistMeter>_status.NextDistMeter) {
                _status.DestDistanceText = Units.ToStringDist(_status.DestDistMeter, false, true);
            }
            else {
                _status.DestDistanceText = string.Empty;
            }

            if(_status.DestSeconds>0) {
                var arrive = DateTime.Now + TimeSpan.FromSeconds(_status.DestSeconds);
                // The space after {0} in the resource text becomes a line break, putting the
                // remaining duration and the HH:mm arrival time on separate lines.
                _status.DestArrivalText = string.Format(AppResources.NaviTextArrival.Replace("{0} ","{0}\n"), Units.ToStringDuration(_status.DestSeconds, true), arrive.ToString("HH:mm"));
            }
            else {
                _status.DestArrivalText = string.Empty;
            }

            _status.DestArrivalTextShort = Units.ToStringDist(_status.DestDistMeter, false, true) + " " + Units.ToStringDuration(_status.DestSeconds, true);

            // Before the first maneuver, a grey compass points from the fix to that maneuver. It
            // is rotated by the current course, so it reads relative to the direction of travel.
            if(_status.NextManeuverIndex == 0) {
                _status.Symbol = eManeuver.CompassGrey;
                _status.SymbolRotation = Calculations.CalcCourse(newlocation, _maneuvers[0].Coordinate) - newlocation.Course;
            }
            else {
                _status.Symbol = _currentManeuver.ManeuverType;
                _status.SymbolRotation = 0;
            }

            var ourdistance = _maneuvers.Last().TotalMeters;
            var theirdistance = _status.DestDistMeter;
        }

        /// <summary>
        /// Clears the flag on every call and sets it only while the route is lost and enough time
        /// and movement have passed. Speed is the average in km/h since the last request. For
        /// example, 100 m in 40 s gives 100/40*3.6 = 9 km/h, which passes, and 100 m exceeds 30 m,
        /// so a recalc is requested and the time and point are stored. A stationary fix is held
        /// back by the speed rule for 120 s and then by the distance rule. An exception leaves the
        /// flag false.
        /// </summary>
        private void CheckNeedImmidiateAutoRecalc(Coordinate pos) {
            _status.NeedImmidiateRecalc = false;

            try {
                if(!_status.LostRoute) return;

                var elapsed     = (DateTime.Now - _lastRecalcTime).TotalSeconds;
                var dist        = Calculations.CalcDistanceMeter(pos, _lastRecalcPoint);
                var speed       = elapsed == 0 ? 0 : dist/elapsed * 3.6; //in kmh


                var info = " dist=" + dist + " speed=" + speed + " seconds=" + elapsed ;

                if(speed < 3 && elapsed < 120) return;

                if(elapsed < 6) return; //at least 6 seconds
                if(dist < Q__Settings__assi_gpsonline__offroutemeter) return;

                _status.NeedImmidiateRecalc = true;
                _lastRecalcTime = DateTime.Now;
                _lastRecalcPoint = pos;

            }
            catch(Exception ) {

            }
        }

        /// <summary>
        /// Distance to a maneuver is its cumulative meters minus the matched trackpoint's
        /// cumulative meters, plus the straight line from the fix to that trackpoint. For example,
        /// a maneuver at 1200 m, a trackpoint at 1000 m and a fix 15 m away give 215 m.
        /// </summary>
        private void NextCalc(Coordinate mposcoo) {
            bool isverydone = false;

            // Once arrived, matching stops and the last matched index is reused until Clear resets
            // Arrived.
            if(!_status.Arrived) {
                dist2track_nav(mposcoo, out isverydone);
            }

            int hilf = 0;
            while(true) {
                // hilf shifts the lookup a few trackpoints ahead when the first result lies behind
                // the position.
                int cmaneuver = _track.GetNextRwpIdx(_status.NextTrpIndex + hilf);
                HelperX.Clip(ref cmaneuver, 0, _maneuvers.Count - 1);

                // Matched on the first trackpoint, so guidance restarts at maneuver 0.
                if(isverydone) {
                    _status.Clear();
                    _status.NextManeuverIndex = 0;
                    _status.LastRwpPosPassed = 0;
                    _currentManeuver = _maneuvers[0];
                }
                else if(_status.NextManeuverIndex != cmaneuver || _currentManeuver == null) {
                    // On a maneuver change, the passed maneuver's Pos is kept and Clear resets the
                    // speech flags, so the new maneuver's announcements can play.
                    if(_currentManeuver != null && _currentManeuver.Pos > 0) {
                        _status.LastRwpPosPassed = _currentManeuver.Pos;
                    }
                    _status.Clear();
                    _status.NextManeuverIndex = cmaneuver;
                    _currentManeuver = _maneuvers[cmaneuver];
                }

                var disttrack = Calculations.CalcDistanceMeter(new Coordinate(_track[_status.NextTrpIndex].Lat, _track[_status.NextTrpIndex].Lon), mposcoo);

                _status.NextDistMeter = (      //note: problem: wrong values if curpos is diffrent to nearest trackpoint! -> NextTrpIndex-1
                             _currentManeuver.TotalMeters
                          -  _track[_status.NextTrpIndex].TotalMeters
                          +  disttrack
                          )
                          ;

                // A negative value means the maneuver lies behind the trackpoint. For example, a
                // maneuver at 990 m, a trackpoint at 1000 m and a fix 5 m away give -5. Up to
                // three further offsets are tried, then the last value is kept.
                if(_status.NextDistMeter < 0 && hilf < 3) {
                    hilf++;
                    continue; 
                }

                break;
            }

            var disttrack2 = Calculations.CalcDistanceMeter(new Coordinate(_track[_status.NextTrpIndex].Lat, _track[_status.NextTrpIndex].Lon), mposcoo);

            _status.DestDistMeter = 
                        (  
                            _status.TotalDistMeter       //not _maneuvers... uses only maneuvers not trackpoints -> nice for cunstom friendly destination wp
                        - _track[_status.NextTrpIndex].TotalMeters 
                        + disttrack2
                        );

            

            // Speed in km/h divided by 3.6 gives m/s, so 215 m at 36 km/h is 215/10 = 21 s. Below
            // 1 km/h, or at the track start, a fixed 60 s is used.
            if(mposcoo.Speed > 1 && _track[_status.NextTrpIndex].TotalMeters > 0) {
                _status.NextSeconds = (int)(_status.NextDistMeter / (mposcoo.Speed / 3.6));
            }
            else {
                _status.NextSeconds = 60;
            }

            // TimeSpan.FromSeconds throws for NaN or out-of-range values, which then count as 0.
            if(_hasTime) {
                _status.DestSeconds = _status.TotalSeconds - _track[_status.NextTrpIndex].TotalSeconds;
                try {
                    TimeSpan.FromSeconds(_status.DestSeconds);
                }
                catch(Exception ) {
                    _status.DestSeconds = 0;
                }
            }
            else {
                _status.DestSeconds = 0;
            }

            // Arrival needs the destination maneuver to be next, with under 100 m left.
            if(_currentManeuver.ManeuverType==eManeuver.Destination && _status.DestDistMeter<100) {
                _status.Arrived = true;
            }
        }

        /// <summary>
        /// Matches the fix in two passes. The coarse pass takes the nearest trackpoint from one
        /// before the current index to ten after it. If no point is within the threshold, the whole
        /// track is searched once. The fine pass measures distance to the segments around both the
        /// coarse pick and the previous index. A match advances NextTrpIndex; otherwise LostRoute
        /// is set, along with the course and distance back to the route.
        /// </summary>
        private void dist2track_nav(Coordinate curpos, out bool isveryfirst) {
            isveryfirst = false;

            try {
                if(_track.Count == 0) return;

                int cnt = _track.Count - 1;

                //first deterime range

                var rangemin = _status.NextTrpIndex - 1;
                HelperX.Clip(ref rangemin, 0, cnt);

                var rangemax = rangemin + 10;
                HelperX.Clip(ref rangemax, 0, cnt);

                int idxsel;
                bool selinok;
                double dist2track;
                double distx;
                int tp;

                while(true) {
                    idxsel = -1;
                    selinok = false;
                    dist2track = double.MaxValue;
                    distx = 0;
                    for(tp = rangemin; tp <= rangemax; tp++) {
                        distx = Calculations.CalcDistanceMeter(new Coordinate(_track[tp].Lat, _track[tp].Lon), curpos);

                        if(distx < dist2track) {
                            dist2track = distx;
                            idxsel = tp;
                        }

                        if(distx < Q__Settings__assi_gpsonline__offroutemeter) {
                            selinok = true;
                        }

                        // Once a close point is found, scanning stops at the first point more than
                        // 2 km away.
                        if(selinok & distx > 2000) break;  //nicht weiter prüfen wenn sicher gefunden
                    }

                    if(selinok) break;

                    // The search widens to the whole track only once. If that also fails, the
                    // nearest point found is kept.
                    if(rangemax < cnt) {
                        rangemin = 0;
                        rangemax = cnt;
                    }
                    else break;
                }

                // No segment lies before the first trackpoint, so the index is set directly and
                // the caller restarts at maneuver 0.
                if(selinok && idxsel == 0) {
                    _status.NextTrpIndex = 0;
                    _status.TrpPointsToGo = _track.Count;
                    isveryfirst = true;
                    return;

                }

                // The window reaches two points past both the coarse pick and the previous index.
                // rmin starts at 1 because each segment runs from tp-1 to tp.
                var rmin = Math.Min(idxsel, _status.NextTrpIndex) - 2;
                if(rmin < 1) rmin = 1;

                var rmax = Math.Max(idxsel, _status.NextTrpIndex) + 2;
                if(rmax > cnt) rmax = cnt;

                // Happens when no segment fits, for example on a single-point track, where cnt is
                // 0 and rmax falls below 1.
                if(rmin > rmax) {
                    _status.LostRoute = true;
                    return;
                }

                var idxsel2 = -1;
                dist2track = double.MaxValue;
                Coordinate proj_coo = null;
                Coordinate sel_proj = null;
                for(tp = rmin; tp <= rmax; tp++) {
                    var clamp = 0;

                    distx = Calculations.CalcDistancePointLine(_track[tp - 1].Coordinate, _track[tp].Coordinate, curpos, out clamp, out proj_coo);

                    // Only segments for which CalcDistancePointLine reports clamp 0 compete. If
                    // none do, the loop below falls back to plain point distances.
                    if(clamp == 0 && distx < dist2track) {
                        idxsel2 = tp;
                        dist2track = distx;
                        sel_proj = proj_coo;
                    }
                }

                if(dist2track == double.MaxValue) {
                    for(tp = rmin; tp <= rmax; tp++) {
                        distx = Calculations.CalcDistanceMeter(_track[tp].Coordinate, curpos);
                        if(distx < dist2track) {
                            idxsel2 = tp;
                            dist2track = distx;
                            sel_proj = _track[tp].Coordinate;
                        }

                    }
                }

                // The course back points to the chosen projection, or to the last computed one.
                // The LostRoute setter only counts, so one bad fix is not yet reported as lost.
                if(idxsel2 == -1 || dist2track > Q__Settings__assi_gpsonline__offroutemeter) {
                    _status.LostBackCourse = Calculations.CalcCourse(curpos, sel_proj ?? proj_coo);
                    _status.LostBackDist = dist2track;
                    _status.LostRoute = true;
                }
                else {
                    // NextTrpIndex becomes the end point of the matched segment, which is marked
                    // passed.
                    _status.LostRoute = false;
                    _status.NextTrpIndex = idxsel2;
                    _status.TrpPointsToGo = _track.Count - _status.NextTrpIndex;
                    (_track[_status.NextTrpIndex] as Trackpoint).Passed = true;

                    // Wrong direction means the heading differs from the segment course by more
                    // than 170 degrees at over 3 km/h.
                    var angdif = Calculations.CalcAngleBetween(_track[_status.NextTrpIndex].Course, curpos.Course);
                    _status.navi_wrongdirection = angdif > 170 && curpos.Speed > 3;
                }
            }
            catch(Exception ) {

            }
        }

        /// <summary>
        /// Picks one announcement by priority: start, arrival, lost route, wrong direction, then
        /// time to the maneuver. The time phases are: under 4 s or 25 m is "now", under 15 s is a
        /// distance warning, and under 60 s applies only above 100 km/h. Each phase has a bs_ flag,
        /// so it speaks once per maneuver unless SayitNow forces it. Start and arrival set the text
        /// on every call.
        /// </summary>
        void SetAnweisungSpeech(float speed_kmh) {
            string blabla = "";
            bool saytext = false;
            double speedMeterSec = 1;

            double NextSeconds = _status.NextSeconds * speedMeterSec;


            if(_currentManeuver != null) {
                if(_currentManeuver.ManeuverType == eManeuver.Start) {
                    blabla = _currentManeuver.Info;
                    saytext = true;
                }
                else if(_status.Arrived) {
                    blabla = _currentManeuver.Info;
                    saytext = true;
                }
                else if(_status.LostRoute) {
                    saytext = !_status.bs_offroute || _status.SayitNow;
                    _status.bs_offroute = true;
                    _status.bs_wrongdirection = true;
                }
                else if(_status.navi_wrongdirection) {
                    blabla = AppResources.NaviMessWrongDirection; // "Falsche Richtung"
                    saytext = !_status.bs_wrongdirection || _status.SayitNow;
                    _status.bs_wrongdirection = true;
                }
                else if(NextSeconds < 4 || _status.NextDistMeter < 25) {//jetzt
                    blabla = AppResources.VoiceNow + " " + _currentManeuver.Info; // "Jetzt ";
                    saytext = !_status.bs_jetzt || _status.SayitNow;
                    _status.bs_jetzt = true;

                    // bs_closetodest records that the final maneuver was announced, and Clear does
                    // not reset it.
                    if(!_status.bs_closetodest && _status.NextManeuverIndex == _maneuvers.Count - 1) {
                        _status.bs_closetodest = true;
                    }
                }
                else if(NextSeconds < 15) {//100m
                    blabla = "In " + Units.ToStringDistSpeech(_status.NextDistMeter, false) + " " + _currentManeuver.Info;
                    saytext = !_status.bs_100 || _status.SayitNow;
                    _status.bs_100 = true;

                    if(!_status.bs_closetodest && _status.NextManeuverIndex == _maneuvers.Count - 1) {
                        _status.bs_closetodest = true;
                    }
                }
                else if(NextSeconds < 60 && speed_kmh > 100) {//500m
                    blabla = "In " + Units.ToStringDistSpeech(_status.NextDistMeter, false) + " " + _currentManeuver.Info;
                    saytext = !_status.bs_2000 || _status.SayitNow;
                    _status.bs_2000 = true;
                }
                else if(_status.SayitNow) {
                    blabla = "In " + Units.ToStringDistSpeech(_status.NextDistMeter, false) + " " + _currentManeuver.Info;
                    saytext = true;
                }
            }

            // Blabla is written only when there is text. Slashes and backslashes become spaces
            // first.
            if(saytext) {
                if(!string.IsNullOrEmpty(blabla)) {

                    var split = "\\";
                    if(blabla.Contains(split)) blabla = blabla.Replace(split, " ");
                    split = "/";
                    if(blabla.Contains(split)) blabla = blabla.Replace(split, " ");

                    _status.Blabla = Translate(blabla);
                }
            }
        }

        /// <summary>
        /// Road words are split from the resource on '|' on first use, and Translate needs at least
        /// four of them.
        /// </summary>
        string[] _translate = null;

        /// <summary>
        /// Expands rd, st, av and dr as whole words, ignoring case. The added trailing space lets a
        /// final abbreviation match, so in Turn onto Main St the St is replaced by the second
        /// entry.
        /// </summary>
        string Translate(string bla) {
            if(_translate == null) _translate = AppResources.TextRoads.Split('|');

            bla += " ";
            bla = Regex.Replace(bla, " rd ", " " + _translate[0] + " ", RegexOptions.IgnoreCase);
            bla = Regex.Replace(bla, " st ", " " + _translate[1] + " ", RegexOptions.IgnoreCase);
            bla = Regex.Replace(bla, " av ", " " + _translate[2] + " ", RegexOptions.IgnoreCase);
            bla = Regex.Replace(bla, " dr ", " " + _translate[3] + " ", RegexOptions.IgnoreCase);
            
            if(Regex.IsMatch(bla, @".*?Kreisverkehr.*?Ausfahrt \d\.")) { //move 'Ausfahrt' behind the number so tts pronounces the number as an ordinal
                bla = bla.Replace("Ausfahrt ", " ") + " Ausfahrt";
            }

            return bla;
        }
    }
}
