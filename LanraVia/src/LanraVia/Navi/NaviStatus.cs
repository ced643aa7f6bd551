/*
 * Holds the mutable state of a navigation session: route results, distances, times, zoom, display
 * texts and speech flags. DirectionsOnroad writes most fields on every fix and reads some back,
 * such as NextTrpIndex, Arrived and the bs_ flags, so values carry over between calls. Clear
 * resets the per-maneuver parts, and the class also carries route statistics through IStatistic.
 */
using LanraVia.Db;
using LanraVia.Db.Statistic;
using LanraVia.Geo;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanraVia.Navi {

    public class NaviStatus: IStatistic {
        bool _busy = false;

        List<string> _resultSummaries;

        public bool ResultOk { get; set; }
        public bool IsBusy {
            get { return _busy; }
            set { _busy = value; }
        }
        /// <summary>
        /// Setting this needs a non-empty list: RoutesCount takes its count and ResultSummary its
        /// first entry, and First throws on an empty list.
        /// </summary>
        public List<string> ResultSummaries {
            get { return _resultSummaries; }
            set {
                _resultSummaries = value;
                RoutesCount = value.Count;
                ResultSummary = _resultSummaries.First();
            }
        }

        public int RoutesCount { get; set; }
        public string ResultSummary { get; set; }

       

        /// <summary>
        /// Returns a new instance on each access, so callers do not share it.
        /// </summary>
        public static NaviStatus Empty {  get { return new NaviStatus() { ResultOk = false }; } }

        public string NextDistanceText {
            get { return _nextDistanceText; }
            set {
                _nextDistanceText = value;
            }
        }

        public  bool IsError { get { return Error != null; } }

        public eManeuver Symbol;
        public double SymbolRotation;
        public string NextInfo1;
        public string NextInfo2;
        public string NextInfo3;

        public Exception Error = null;
        public bool Arrived = false;
        public bool OffroadNavi = false;
        /// <summary>
        /// Counts consecutive lost reports and reads true only from the second one. The first lost
        /// fix gives a count of 1 and reads false; the second gives 2 and reads true. Setting false
        /// resets the count and the way-back values.
        /// </summary>
        public bool LostRoute { 
            get { return _lostcount>1; } 
            set { 
                if(value) {
                    _lostcount++;
                }
                else {
                    _lostcount = 0; 
                    LostBackDist = 0;
                    LostBackCourse = 0;
                }
            } 
        }
        int _lostcount = 0;
        public double LostBackDist = 0;
        public double LostBackCourse = 0;

        public bool NeedImmidiateRecalc = false;

        public int NextManeuverIndex;
        public int LastRwpPosPassed;
        public string Blabla = null;
        public bool DontTalk;

        public double NextDistMeter;
        public double DestDistMeter;
        public double TotalDistMeter0;
        public double TotalDistMeter;
        public double DistanceTravelledRoadbookMeter;

        public double NextSeconds;
        public double DestSeconds;
        public double TotalSeconds;

        public double NextBearingDegree;

        
        public int NextTrpIndex;

        public float MinAutozoom;
        public float Autozoom;
        public double AutozoomAreaWidth = 0;
        public bool NeedStartZoom = false;

        private string _nextDistanceText;

        public string NextDirectionText;
        public string DestDistanceText;
        public string DestArrivalText;
        public string DestArrivalTextShort;
        public int RoundaboutExit;

        /// <summary>
        /// Each flag marks an announcement phase that has already spoken, so it is not repeated
        /// until Clear.
        /// </summary>
        public bool bs_jetzt = false;
        public bool bs_100 = false;
        public bool bs_500 = false;
        public bool bs_1000 = false;
        public bool bs_2000 = false;
        public bool bs_offroute = false;
        public bool bs_wrongdirection = false;
        public bool bs_closetodest = false;

        public bool navi_wrongdirection = false;

        /// <summary>
        /// Starts true, which lets each announcement branch speak even when its flag is set.
        /// </summary>
        public bool SayitNow = true;

        /// <summary>
        /// Holds int.MaxValue until the position is matched to a trackpoint.
        /// </summary>
        public int TrpPointsToGo = int.MaxValue;



        /// <summary>
        /// Resets the per-maneuver state but leaves bs_closetodest and SayitNow as they are.
        /// Setting LostRoute to false also zeroes the way-back course and distance.
        /// </summary>
        public void Clear() {
            _lostcount = 0;
            bs_jetzt = false;
            bs_100 = false;
            bs_500 = false;
            bs_1000 = false;
            bs_2000 = false;
            bs_offroute = false;
            bs_wrongdirection = false;
            LostRoute = false;
            navi_wrongdirection = false;
            Arrived = false;
            Autozoom = 15;
            TrpPointsToGo = int.MaxValue;
        }

        public void InitFromRoute(RouteEx route) {

        }

        #region IStatistic
        public double LengthMeters { get; set; }
        public double DurationSeconds { get; set; }
        public DateTime StartTime { get; set; }
        public int CountPoints { get; set; }
        public Statistics Statistics { get; set; }
        public string StatisticsXml { get; set; }

        #endregion
    }
}
