/*
 * Wraps a route mark and its list of route waypoints, adding editing, route calculation and
 * saving. The waypoint list is loaded lazily from the view model. Edits record an undo state,
 * change RWPs and set NeedRecalc, which clears the mark's summary. Calculate and CalculateAsync
 * pass RWPs and the profile to an INavi that is chosen lazily from the profile's engine flags. On
 * success, the result directions get styles, positions and names, and the summary and statistics
 * are copied into the route. Save writes the mark and, on a full save, deletes and re-adds every
 * waypoint through the view model. Changing the profile or router file drops the INavi so the next
 * access builds a new one.
 */
using Newtonsoft.Json;
using LanraVia.Db.Statistic;
using LanraVia.Db.Style;
using LanraVia.Geo;
using LanraVia.Localization;
using LanraVia.Maps;
using LanraVia.Navi;
using LanraVia.Navi.Profiles;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace LanraVia.Db
{
	public class RouteEx : IMarkWithPointsEx, IMarkEx, INotifyPropertyChanged
	{
		/// <summary>
		/// AutoCalcRoute reports true while this bit is clear in Mark.Flags; its setter stores the
		/// inverse of the value.
		/// </summary>
		const int FlagUseOnlyAtCreation = 1048576;
		/// <summary>
		/// Flags value given to measurement routes and to their waypoints by CreateMeasureRoute and
		/// CreateMeasureRouteWp.
		/// </summary>
		const int FlagsMeasurement = -2146959360;
		const int LayerMeasurement = 41000;
		/// <summary>
		/// Option bit cleared from the caller's options before a measurement route's profile is
		/// built.
		/// </summary>
		const int OptionEditRoute = 2048;
		/// <summary>
		/// Bit that PrepareNavi ORs into Mark.Flags when the route becomes the active route.
		/// </summary>
		const int FlagRoutePart2 = 4096;
		/// <summary>
		/// Bit that Save sets on the navigation destination mark once a calculated result exists;
		/// it goes into mark flags, not into profile options.
		/// </summary>
		const int FlagNaviDestDriven = 2048;
		/// <summary>
		/// Flags given to the points sampled from a track in the navigation constructor; the last
		/// sampled point has them reset to 0.
		/// </summary>
		const int FlagDontInsert = 262144;
		/// <summary>
		/// Flags of the helper track that TrackAlternatives builds.
		/// </summary>
		const int FlagAutoCreate = 2097152;

		/// <summary>
		/// Cast of Mark; throws InvalidCastException if Mark holds an IMark that is not a Route.
		/// </summary>
		private Route _route => (Route)Mark;
		public override string ToString()
		{
			return "RouteEx: " + Mark?.Name;
		}
		INavi _navi;
		/// <summary>
		/// Destination mark and its view model, set only by the navigation constructor; Save marks
		/// that destination as driven and saves it.
		/// </summary>
		IMark _navidestMark;
		ViewModel _navidestVm;
		/// <summary>
		/// Start point remembered by GetRecalcRoute and GetBackRoute, taken from RWPs[0] on first
		/// use.
		/// </summary>
		RouteWaypoint _startPoint;
		public string Destination;
		internal List<RouteWaypoint> _rwps;

		public List<RouteWaypoint> RWPs
		{
			get
			{
				// Lazy load: a mark with Id 0 or a missing view model gives an empty list;
				// otherwise the waypoints come from the view model. ReloadAfterChange sets _rwps
				// to null to force a reload.
				if (_rwps == null)
				{
					_rwps = (Mark?.Id == 0 || Viewmodel == null) ? new List<RouteWaypoint>() : Viewmodel.GetRouteWaypoints(_route).ToList();
				}
				return _rwps;
			}
			set { 
				_rwps = value; 
				}
		}

		public bool ContainsRwp(RouteWaypoint rwp)
		{
			// Checks the list's own matching first, then falls back to FindRwp, so a separately
			// loaded copy with the same Id and IdParent still counts as contained.
			if (RWPs.Contains(rwp)) return true;
			return FindRwp(rwp) != null;
		}

		public RouteWaypoint FindRwp(RouteWaypoint rwp)
		{
			// Returns the instance actually held in the list, which is what List.Remove needs, or
			// null when neither the object nor an Id/IdParent match is found.
			if (RWPs.Contains(rwp)) return rwp;
			return RWPs.Find(r => r.Id == rwp.Id && r.IdParent == rwp.IdParent);
		}

		public IMark Mark { get; set; }
		[JsonIgnore]
		public ViewModel Viewmodel { get; set; }

		public bool IsReadOnly => Viewmodel?.IsReadOnly ?? false;

		public EnumsConsts.eDatatypes Datatype => EnumsConsts.eDatatypes.Route;

		bool _hidden;
		public bool Hidden
		{
			get { return _hidden; }
			set
			{
				var n = Mark.Name;
				// PropertyChanged fires only on a real change of the value.
				if (value != _hidden)
				{
					_hidden = value;
					NotifyPropertyChanged("Hidden");
				}
			}
		}


		[JsonIgnore]
		public string Name2 { get; set; }

		[JsonIgnore]
		public Action<NaviStatus> ResultAction2 { get; set; }
		[JsonIgnore]
		public bool NeedFullsave { get; set; }

		[JsonIgnore]
		public bool Roundtrip { get; set; }

		public bool AutoCalcRoute
		{
			get
			{
				// Offroad routes always report true, and the setter ignores them.
				return Mark.Flags.IsFlagNotSet(FlagUseOnlyAtCreation) || Profile.IsOffroad;
			}
			set
			{
				if (Profile.IsOffroad) return;
				int f = Mark.Flags;
				HelperX.FlagSet(ref f, FlagUseOnlyAtCreation, !value);
				Mark.Flags = f;
			}
		}

		[JsonIgnore]
		public MouseHit MouseHit { get; set; }

		/// <summary>
		/// Builds "distance so far / total length", with the total taken from LengthMeter. A local
		/// time is appended only when the point's year is after 2000, so points without a real
		/// timestamp show no time.
		/// </summary>
		public string PointInfo(int segmentidx)
		{
			string info = "";
			StatsManager.MakeSure(Track);
			var p = Track.GetPoint(segmentidx) as Trackpoint;
			if (p != null)
			{
				info = Units.ToStringDist(p.TotalMeters) + " / " + Units.ToStringDist(LengthMeter) + (p.Datetime.Year > 2000 ? " "+p.DatetimeLocal.ToString() : "");
			}
			return info;
		}

		public string Summary
		{
			get
			{
				// With no waypoints the text says empty; a calculated route shows its stored
				// summary; otherwise a needs-recalc note with the waypoint count.
				if (RWPs.Count == 0) 
					return AppResources.TextEmpty;
				if (!NeedRecalc)
					return Mark.Summary;
				return AppResources.RouteNeedRecalc + " - " +
				DbHelper.CountRecords(EnumsConsts.eDatatypes.RouteWP, RWPs.Count);
			}
		}

		public long ID { get; set; }

		public Segments Track
		{
			get
			{
				// Rebuilt on every read as a Segments holding only Navi's result track;
				// assignments are discarded.
				_track = new Segments() { Navi.ResultTrack };
				if (RWPs.Count > 0) _ = _track.CountPoints;
				return _track;
			}
			set
			{ }
		}
		Segments _track;

		public Coordinate Startpoint
		{
			get
			{
				var rwp = RWPs.FirstOrDefault();
				return rwp?.Coordinate;
			}
		}
		public LocationArea BoundingBox
		{
			get
			{
				// While there is no result track, the box spans the waypoints themselves.
				return Track.IsEmpty ? new LocationArea(RWPs.Cast<IMarkPoint>().ToList()) : Track.BoundingBox;
			}
		}

		[JsonIgnore]
		public LocationVector Vector { get; set; }
		public void SetVectorStart(Coordinate coo)
		{
			// Leaves Vector unchanged when there are no waypoints.
			if (RWPs != null && RWPs.Count > 0)
			{
				Vector = new LocationVector(coo, RWPs[0].Coordinate);
			}
		}

		/// <summary>
		/// Single-entry cache of the last Distance call, static and so shared by every caller.
		/// </summary>
		static double _last_d;
		static int _last_navioptions, _last_moreoptions;
		static Coordinate _last_coo1, _last_coo2;
		/// <summary>
		/// Returns 0 for invalid coordinates and the cached value when both option sets match and
		/// both points are close to the last ones. Otherwise it starts from the straight-line
		/// distance and, below 1e6 m, calculates a measurement route whose length replaces it if
		/// positive. Example: 20 km straight and a 26 km road route give 26000; points 1500 km
		/// apart return the straight-line distance without routing.
		/// </summary>
		public static async Task<double> Distance(int navioptions, int moreoptions, string name, Coordinate coo1, Coordinate coo2)
		{
			if (!Coordinate.IsCoordinateOk(coo1) || !Coordinate.IsCoordinateOk(coo2)) return 0;
			if (_last_navioptions == navioptions && _last_moreoptions == moreoptions &&
				Coordinate.IsCoordinatesClose(_last_coo1, coo1) && Coordinate.IsCoordinatesClose(_last_coo2, coo2))
			{
				return _last_d;
			}
			var d = Calculations.CalcDistanceMeter(coo1, coo2);
			var b = Calculations.CalcCourse(coo1, coo2);
			if (d < 1e6)
			{
				var measure = CreateMeasureRoute(navioptions, moreoptions, name, coo1, coo2);
				await measure.CalculateAsync(null);
				if (measure.LengthMeter > 0) d = measure.LengthMeter;
			}
			_last_navioptions = navioptions;
			_last_moreoptions = moreoptions;
			_last_coo1 = coo1;
			_last_coo2 = coo2;
			_last_d = d;
			return d;
		}
		/// <summary>
		/// The new RouteEx brings its own Route, which gets measurement flags, layer, style and a
		/// profile built from the options with the edit bit cleared. Each coordinate is appended
		/// without an undo entry.
		/// </summary>
		public static RouteEx CreateMeasureRoute(int navioptions, int moreoptions, string name, params Coordinate[] coordinates)
		{
			var route = new RouteEx();
			var mroute = route.Mark as Route;
			mroute.Flags = FlagsMeasurement;
			mroute.Layer = LayerMeasurement;
			mroute.Visible = true;
			mroute.Name = name;

			HelperX.FlagClear(ref navioptions, OptionEditRoute);
			mroute.Profile = new Profile((OptionFlags)navioptions, string.Empty) { MoreOptions = (MoreOptionFlags)moreoptions };
			DefaultStyles.ApplyDefaultStyle(DefaultStyles.StyleTypes.MeasureRouteStyle, mroute);

			foreach (var coo in coordinates)
			{
				route.AddRouteWp(CreateMeasureRouteWp(coo), false);
			}
			return route;
		}

		public static RouteWaypoint CreateMeasureRouteWp(Coordinate point)
		{
			var rwp = new RouteWaypoint() { Coordinate = point };
			rwp.Flags = FlagsMeasurement;
			DefaultStyles.ApplyDefaultStyle(DefaultStyles.StyleTypes.MeasureRouteWpStyle, rwp);
			return rwp;
		}

		public RouteEx()
		{
			// An unsaved mark gets a random ID; Save resets ID to 0 after the first write.
			Mark = new Route();
			if (Mark.Id == 0)
				ID = DbExtensions.NewRandomID;
		}
		public RouteEx(Route route, ViewModel viewmodel = null)
		{
			Viewmodel = viewmodel;
			Mark = route;
			Destination = route.Name;
			if (Mark.Id == 0)
				ID = DbExtensions.NewRandomID;
		}
		/// <summary>
		/// Builds a route toward a destination of any of four types. A route is cloned with its
		/// waypoints from the destination view model, and a profile is added only if it has none. A
		/// waypoint, POI or route waypoint becomes the single station; a RouteWP is added as the
		/// same object, not a copy. A track is sampled into offroad follow-track points. Any other
		/// type leaves Mark unset.
		/// </summary>
		public RouteEx(IMark navi_dest, ViewModel dest_viewmodel, int navi_options, int moreoptions = 0, string qmrfile = "")
		{
			_navidestMark = navi_dest;
			_navidestVm = dest_viewmodel;

			var navi_dest_type = DbHelper.Datatype(navi_dest);
			if (navi_dest_type == EnumsConsts.eDatatypes.Route)
			{
				Mark = navi_dest.Clone;
				if (_route.Profile == null)
					_route.Profile = new Profile((OptionFlags)navi_options, qmrfile) { MoreOptions = (MoreOptionFlags)moreoptions };
				RWPs = dest_viewmodel.GetRouteWaypoints(navi_dest).ToList();
			}
			else if (navi_dest_type == EnumsConsts.eDatatypes.Waypoint || navi_dest_type == EnumsConsts.eDatatypes.Poi)
			{
				Mark = new Route() { Name = navi_dest.Name, Profile = new Profile((OptionFlags)navi_options, qmrfile) { MoreOptions = (MoreOptionFlags)moreoptions } };
				RWPs = new List<RouteWaypoint>();
				RwpAdd(((Waypoint)navi_dest).ToRwp);
			}
			else if (navi_dest_type == EnumsConsts.eDatatypes.RouteWP)
			{
				Mark = new Route() { Name = navi_dest.Name, Profile = new Profile((OptionFlags)navi_options, qmrfile) { MoreOptions = (MoreOptionFlags)moreoptions } };
				RWPs = new List<RouteWaypoint>();
				RwpAdd((RouteWaypoint)navi_dest);
			}
			else if (navi_dest_type == EnumsConsts.eDatatypes.Track)
			{
				Mark = new Route() { Name = navi_dest.Name, Profile = new Profile(OptionFlags.EngineOffroad | OptionFlags.VehicleShortest) { MoreOptions = MoreOptionFlags.TempFollowTrack } };
				RWPs = new List<RouteWaypoint>();
				var track = dest_viewmodel.GetTrackPoints(navi_dest);
				foreach (Trackpoint trp in track)
				{
					// The point is kept only when TracklogResolutionNewPosition accepts it with
					// the value 60; the last kept point then gets flags 0 and the destination's
					// name.
					if (Calculations.TracklogResolutionNewPosition(trp.Coordinate, 60))
					{
						RwpAdd(new RouteWaypoint() { Coordinate = trp.Coordinate, Flags = FlagDontInsert });
					}
				}
				var lastrwp = RWPs.LastOrDefault();
				if (lastrwp != null)
				{
					lastrwp.Flags = 0;
					lastrwp.Name = navi_dest.Name;
				}
			}
		}

		/// <summary>
		/// Turns the route into the active route. It saves the real name in Destination before
		/// renaming, restyles the mark and moves it into the active-routes category. Id is reset to
		/// 0, the value this class treats as unsaved. The current position goes in as the first
		/// waypoint.
		/// </summary>
		public void PrepareNavi(Waypoint start, ViewModel gpsonline_viewmodel, bool restart, bool hasinternet)
		{
			Viewmodel = gpsonline_viewmodel;
			Destination = Mark.Name;

			IMarkStyle s = (IMarkStyle)Mark;
			s.Color1 = HelperX.Argb2Color(60, 0, 0, 255);
			s.Color2 = 0;
			s.Size1 = 300;
			s.Flagstyle = 2;

			Mark.Name = "Active Route";
			Mark.Visible = true;
			Mark.IdCat = Viewmodel.ActiveRoutesCategorieId;
			Mark.Id = 0;

			Mark.Flags |= FlagRoutePart2;

			var rwp = start.ToRwp;
			if (restart)
			{
				rwp.Name = "Restart";
				rwp.Size1 = 10;
				rwp.Flagstyle = 2;
			}
			RWPs.Insert(0, rwp);

			// Offline with an engine that needs internet: if an earlier result with a summary,
			// more than two directions and more than two track points exists, the summary gets a
			// note and the old result is kept instead of asking for a recalculation.
			if (Profile.NeedInternetForRecalc && !hasinternet && !string.IsNullOrEmpty(Mark.Summary))
			{
				if (Navi.ResultDirectons?.Count > 2)
				{
					if (Navi.ResultTrack?.Count > 2)
					{
						Mark.Summary += " (no internet, can't get start, just go...!)";
						return;
					}
				}
			}


			NeedRecalc = true;
		}

		public RouteEx CloneReverted()
		{
			// The copy is reversed, so the undo entry lands in the copy's own history.
			var r = Clone as RouteEx;
			r.RevertPoints();
			return r;
		}
		/// <summary>
		/// Drops waypoints already passed. The original route's first track segment is mapped to
		/// waypoint indices, the track point nearest to mylocation is found, and the next waypoint
		/// index after it is taken. Example: a next index of 3 removes RWPs[0] to RWPs[2] and flags
		/// a recalculation. A nearest index of 0 is raised to 1 before the lookup.
		/// </summary>
		public void ModifyStartIfAlreadyHalfway(IMarkEx originalroute, Coordinate mylocation)
		{
			if (!(originalroute is RouteEx original_route)) return;
			var og_trk = originalroute.Track?.FirstOrDefault()?.Clone;
			if (og_trk == null) return;
			og_trk.RecalcTrpIdx2RwpIdx(RWPs);
			double d;
			var nearest_idx_in_origtrack = og_trk.FirstClosestPoint(mylocation, out d, 100);  //absolut rough...
			if (nearest_idx_in_origtrack == 0) //could be the very first point...
				nearest_idx_in_origtrack = 1;
			var nearest_con_rwp_idx = og_trk.GetNextRwpIdx(nearest_idx_in_origtrack);  //pos starts at 1
			if (nearest_con_rwp_idx > 0)
			{
				NeedRecalc = true;
				RWPs.RemoveRange(0, nearest_con_rwp_idx);
			}
		}
		/// <summary>
		/// Builds a fresh route from the waypoints still ahead. An optional new next point comes
		/// first; then each relevant waypoint from index 1 on whose Pos is beyond Navi's last
		/// passed position is cloned in. Index 0 is left out, and the remembered start point is
		/// carried over instead.
		/// </summary>
		public RouteEx GetRecalcRoute(IMarkEx insertnewnextpoint = null)
		{
			var re = new RouteEx((Route)Mark.Clone, null);
			re.RWPs = new List<RouteWaypoint>();
			if (insertnewnextpoint != null) re.AddPoint(insertnewnextpoint.Mark as IMarkPoint, int.MaxValue);
			for (int i = 1; i < PointsCount; i++)
			{
				if (RWPs[i].Pos > Navi.Status.LastRwpPosPassed && RWPs[i].IsRelevant)
				{
					re.RwpAdd(RWPs[i].Clone as RouteWaypoint);
				}
			}
			if (_startPoint == null)
				_startPoint = RWPs.FirstOrDefault();

			re._startPoint = _startPoint.Clone as RouteWaypoint;
			re.NeedRecalc = true;
			return re;
		}
		/// <summary>
		/// With useall every waypoint is copied in reverse; otherwise only the remembered start
		/// point. The destination text uses re.RWPs[0] before Reverse, i.e. the waypoint that ends
		/// up last.
		/// </summary>
		public RouteEx GetBackRoute(bool useall)
		{
			var re = new RouteEx((Route)Mark.Clone, null);
			re.RWPs = new List<RouteWaypoint>();
			if (useall)
			{
				for (int i = 0; i < PointsCount; i++)
				{
					re.RwpAdd(RWPs[i].Clone as RouteWaypoint);
				}
			}
			else
			{
				if (_startPoint == null) _startPoint = RWPs[0];
				re.RwpAdd(_startPoint.Clone as RouteWaypoint);
			}
			if (re.RWPs.Count > 0)
			{
				re.Destination = string.Format(AppResources.NaviRouteBack, re.RWPs[0].Name);
				re.RWPs.Reverse();
			}
			return re;
		}

		/// <summary>
		/// Derived, not stored: true when there are points and the summary is empty. Setting false
		/// does nothing; setting true clears the summary and marks Navi's status as not OK when a
		/// view model is attached or the route is a measurement.
		/// </summary>
		public bool NeedRecalc
		{
			get
			{
				return PointsCount > 0 && string.IsNullOrEmpty(Mark.Summary);
			}
			set
			{
				if (!value)
					return;

				Mark.Summary = string.Empty;
				if (value && Viewmodel != null) Navi.Status.ResultOk = false;
				if (this.IsMeasurement()) Navi.Status.ResultOk = false;
			}
		}

		public double LengthMeter
		{
			get
			{
				// Taken from the last waypoint's TotalMeters, so it is only meaningful after a
				// calculation has filled that value.
				if (PointsCount <= 0) return 0;
				return RWPs[PointsCount - 1].TotalMeters;
			}
		}
		public int PointsCount
		{
			get
			{
				if (RWPs == null) return 0;
				return RWPs.Count;
			}
		}
		public int LengthQuickMeter
		{
			get
			{
				// Straight line from the first to the last waypoint, truncated to int; 0 with
				// fewer than two points.
				if (RWPs.Count >= 2)
					return (int)Calculations.CalcDistanceMeter(RWPs[0].Coordinate, RWPs[RWPs.Count - 1].Coordinate);
				return 0;
			}
		}
		public void AddRouteWp(RouteWaypoint new_rwp, bool undo = true)
		{
			if (undo) Undo.SaveState(this);
			// A default name is the three-digit next count, e.g. a point added to a list of two
			// becomes "003". Pos 0 becomes PointsCount + 1, since stored positions start at 1.
			if (string.IsNullOrEmpty(new_rwp.Name)) new_rwp.Name = (RWPs.Count + 1).ToString("000");
			if (new_rwp.Pos == 0) new_rwp.Pos = PointsCount + 1;//in Db the pos starts with 1
			RwpAdd(new_rwp);
			NeedRecalc = true;
		}

		public bool MoveRouteWp(RouteWaypoint rwp, Coordinate coo)
		{
			// Only the first match is moved. The undo state is saved right before the change, and
			// the point is written to the database only if it already has an Id. Returns false
			// when nothing matched.
			foreach (var r in RWPs)
			{
				if (r.Equals(rwp))
				{
					Undo.SaveState(this);
					r.Coordinate = coo;
					if (rwp.Id != 0) Viewmodel.SavePoint(rwp);
					NeedRecalc = true;
					return true;
				}
			}
			return false;
		}

		public void SetStartInstruction()
		{
			if (RWPs.Count < 2)
				return;
			var rwps = RWPs;
			var start = rwps[0];
			// The bearing from the first to the second waypoint, as windrose text, fills the
			// start's instruction; fewer than two points leave it untouched.
			var bearing = Calculations.CalcCourse(start.Coordinate, rwps[1].Coordinate);
			var text = Profile.IsWalking ? AppResources.NaviStartWalking : AppResources.NaviStartDriving;
			start.Info = string.Format(text, Units.ToStringCourseWindrose(bearing));
			start.ManeuverType = eManeuver.Start;
		}
		public void RevertPoints()
		{
			if (RWPs.Count < 2) return;
			Undo.SaveState(this);
			RWPs.Reverse();
			RWPs.First().ManeuverType = eManeuver.Start;
			RWPs.Last().ManeuverType = eManeuver.Destination;
			NeedRecalc = true;
		}

		/// <summary>
		/// Reorders the stations through a temporary route that keeps this profile's vehicle bits
		/// but uses the Graphhopper engine with the optimize option. At least four relevant
		/// stations are needed, and progress is invoked directly there, so it must not be null. The
		/// undo state is saved before the calculation. On success the stations from the result
		/// directions replace RWPs.
		/// </summary>
		public async Task<bool> OptimizeStationOrder(ReportProgressDelegate progress)
		{
			var r = new Route() { Profile = new Profile(OptionFlags.NoFlags, string.Empty) { MoreOptions = this.Profile.MoreOptions | MoreOptionFlags.OptionOptimize, Flags = this.Profile.Flags & OptionFlags.VehicleMask | OptionFlags.EngineGraphhopper } };
			var rtx = new RouteEx(r, null);
			rtx.RWPs = JustStations(this.RWPs);
			if (rtx.RWPs.Count < 4)
			{
				progress.Invoke("Need at least 4 station for optimization", eReportStatus.Done);
				return false;
			}
			Undo.SaveState(this);
			var z = await rtx.CalculateAsync(progress);
			if (z.ResultOk)
			{
				this.RWPs = JustStations(rtx.Navi.ResultDirectons);
				NeedRecalc = true;
				progress.Invoke("", eReportStatus.Done);
				return true;
			}
			return false;
		}
		/// <summary>
		/// for UI editmode
		/// </summary>
		/// <param name="point"></param>
		/// <param name="insertindex">-1 if add new to end is needed</param>
		/// <param name="movepoint">true if we move from another route</param>
		/// <param name="deletesource">true if the source point should be deleted after insert to new destination (moveafter)</param>
		/// <returns></returns>
		public bool InsertOrMove(IMark point, int insertindex, bool movepoint, out bool deletesource)
		{
			// deletesource starts equal to movepoint and is cleared when the point turns out to be
			// in this route already.
			deletesource = movepoint;
			RouteWaypoint rwp = null;
			if (movepoint && point is RouteWaypoint rwp2)//it is still the old object not the loaded one
			{
				var stations = JustStations();
				var currentrwp = stations.Find(r => r.Id == rwp2.Id && r.IdParent == rwp2.IdParent);
				if (currentrwp != null)
				{
					int currentpos = stations.IndexOf(currentrwp);
					// Removing the point closes its gap, so a target after it shifts down by one:
					// moving station 1 to index 3 ends at index 2. Moving a point onto its own
					// place returns false.
					if (currentpos < insertindex)
						insertindex--;
					if (currentpos == insertindex) return false;
					RWPs.Remove(currentrwp);
					rwp = rwp2;
					deletesource = false;
				}
			}
			if (rwp == null)
				rwp = point.ToRwp(); //already a clone
			if (rwp != null)
			{
				var stations = JustStations();
				// Appends when there are no stations, the index is -1 or the index is past the
				// end; otherwise it inserts before that station. Neither path saves an undo state
				// here.
				if (stations.Count == 0 || insertindex == -1 || insertindex >= stations.Count)
				{
					AddRouteWp(rwp, false);
				}
				else
				{
					InsertNewStation(rwp, insertindex, false);
				}
				return true;
			}
			return false;
		}
		/// <summary>
		/// Converts a station index into an index of the full RWPs list, which may also hold
		/// non-relevant points. Example: [A, x, B, C] with x not relevant puts station index 1 (B)
		/// at list index 2.
		/// </summary>
		public RouteWaypoint InsertNewStation(RouteWaypoint rwp, int insert_at_station_idx, bool undo = true)
		{
			var rwps = JustStations();
			var rw = rwps[insert_at_station_idx];
			var insert_at = RWPs.IndexOf(rw);
			return InsertRouteWp(rwp, insert_at, undo);
		}
		/// <summary>
		/// Inserts a clone and returns it, so later edits must use the returned object. Renumbering
		/// and saving happen only when undo is true.
		/// </summary>
		public RouteWaypoint InsertRouteWp(RouteWaypoint rwp, int insert_at, bool undo = true)
		{
			if (undo) Undo.SaveState(this);
			var clone = (RouteWaypoint)rwp.Clone;

			if (insert_at >= PointsCount)
			{
				RwpAdd(clone);
			}
			else
			{
				RWPs.Insert(insert_at, clone);
			}
			if (undo) SaveAndRenumberPoints();
			NeedRecalc = true;
			return clone;
		}

		/// <summary>
		/// Works on the stations list and then assigns it to RWPs, which drops every non-relevant
		/// point. An out-of-range target changes nothing, though an undo state has already been
		/// saved. No renumbering follows.
		/// </summary>
		public void MovePositionX(RouteWaypoint rwp, int delta_pos)
		{
			if (!RWPs.Contains(rwp))
			{ 
				return; }
			Undo.SaveState(this);
			var stations = JustStations(RWPs);
			var target_pos = stations.IndexOf(rwp) + delta_pos;
			if (target_pos >= 0 && target_pos < stations.Count)
			{
				stations.Remove(rwp);
				stations.Insert(target_pos, rwp);
				this.RWPs = stations;
				NeedRecalc = true;
			}
		}
		public void MovePosition(RouteWaypoint rwp, int delta_pos)
		{
			// Relies on the 1-based Pos matching the list order, which RenameStations restores.
			// Example: Pos 2 with delta +1 gives newPos 3 and list index 2; the valid range is 1
			// to Count.
			int newPos = rwp.Pos;
			newPos += delta_pos;
			if (ContainsRwp(rwp) && newPos > 0 && newPos <= RWPs.Count)
			{
				Undo.SaveState(this);
				rwp = FindRwp(rwp);
				RWPs.Remove(rwp);
				RWPs.Insert(newPos - 1, rwp);
				NeedRecalc = true;
				SaveAndRenumberPoints();
			}
		}

		/// <summary>
		/// Created on first use, with one undo history per instance.
		/// </summary>
		public UndoEdit Undo => _undoEdit ?? (_undoEdit = new UndoEdit(this));
		UndoEdit _undoEdit;
		public void UndoLast()
		{
			// A successful undo restores points that must be rewritten and renumbered, and
			// recalculated.
			if (Undo.UndoLast())
			{
				NeedRecalc = true;
				SaveAndRenumberPoints();
				return;
			}
		}
		public bool DeleteRouteWp(RouteWaypoint rwp)
		{
			if (ContainsRwp(rwp))
			{
				Undo.SaveState(this);
				RWPs.Remove(FindRwp(rwp));
				SaveAndRenumberPoints();
				NeedRecalc = true;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Removes only selected items that are route waypoints found in this route, without an
		/// undo entry; it renumbers and saves only if the count dropped.
		/// </summary>
		public async Task<bool> DeletePoints(Selection selection)
		{
			int before = this.RWPs.Count;
			foreach (IMarkEx selected in selection)
			{
				var del = FindRwp(selected.Mark as RouteWaypoint);
				if (del != null)
				{
					RWPs.Remove(del);
				}
			}
			if (before > RWPs.Count)
			{
				SaveAndRenumberPoints();
				NeedRecalc = true;
				return true;
			}
			return false;
		}

		public bool IsBusyRecalc { get; private set; }
		/// <summary>
		/// Callback-based calculation; it returns at once while a calculation is running. The
		/// status handler is installed before deciding. If the current result is OK, no
		/// recalculation is needed or there are no points, both callbacks get the current status
		/// immediately. The handler first updates IsBusyRecalc, because Save returns early while it
		/// is set, and then on success styles, renames, copies summary and statistics, and saves
		/// fully.
		/// </summary>
		public void Calculate(Action<NaviStatus> resultaction, bool async)
		{
			if (IsBusyRecalc)
				return;
			Navi.StatusAction = async result =>
			{
				IsBusyRecalc = result.IsBusy;
				if (result.ResultOk)
				{
					SymbolsFromManeuver();
					RenameStations();
					if (this.IsMeasurement())
					{
						RWPs = Navi.ResultDirectons;
					}

					_route.Summary = result.ResultSummary;
					result.CopyStatistics(_route);
					await Save(true);
				}
				resultaction?.Invoke(result);
				ResultAction2?.Invoke(result);
				return;
			};
			if (Navi.Status.ResultOk || !NeedRecalc || PointsCount == 0)
			{
				resultaction?.Invoke(Navi.Status);
				ResultAction2?.Invoke(Navi.Status);
				return;
			}
			IsBusyRecalc = true;
			Navi.CalcRoute(RWPs, Profile);
		}
		/// <summary>
		/// Returns NaviStatus.Empty while busy. StatusAction is cleared so a handler installed by
		/// Calculate does not also run. QuickCalc is set on the route's own profile object. An
		/// exception becomes a NaviStatus carrying it. Nothing is saved here; NeedFullsave makes
		/// the next Save rewrite the points.
		/// </summary>
		public async Task<NaviStatus> CalculateAsync(ReportProgressDelegate progress, bool quickcalc = false)
		{
			if (IsBusyRecalc) return NaviStatus.Empty;
			NaviStatus result = null;
			IsBusyRecalc = true;
			Navi.StatusAction = null;
			if (progress == null) progress = ReportProgressHelper.NoProgress;
			await Task.Run(async () =>
			{
				try
				{

					var p = Profile;
					p.QuickCalc = quickcalc;
					result = await Navi.CalcRouteAsync(RWPs, p, progress);
					if (result.ResultOk)
					{
						SymbolsFromManeuver();
						RenameStations();
						if (this.IsMeasurement())
						{
							RWPs = Navi.ResultDirectons;
						}
						_route.Summary = result.ResultSummary;
						await MoreIfTraffic(result);
						result.CopyStatistics(_route);

						NeedFullsave = true;
						progress?.Invoke(result.ResultSummary, eReportStatus.AutoClose10);
					}
					else
					{
						var text = result.IsError ? result.Error.Message : "Could not recalc route " + result.ResultSummary;
						progress?.Invoke(text, eReportStatus.AutoClose10);
					}
				}
				catch (Exception ex)
				{
					result = new NaviStatus() { Error = ex };
					progress?.Invoke("", eReportStatus.Error);
				}
			});
			IsBusyRecalc = false;
			return result;
		}

		/// <summary>
		/// Runs only with the avoid-traffic option. It calculates a full clone with the option
		/// toggled off and compares the two results. A distance difference over 10 m is reported as
		/// a detour, distance first; otherwise more than 60 s is a delay. Example: 12400 m/900 s
		/// against 12000 m/780 s reports a 400 m detour.
		/// </summary>
		private async Task MoreIfTraffic(NaviStatus result)
		{
			if (!Profile.HasOption(MoreOptionFlags.OptionAvoidTraffic))
				return;
			var realrs = DbExtensions.FullCloneWithPoints(this) as RouteEx;
			var p = realrs.Profile;
			p.MoreOptions ^= MoreOptionFlags.OptionAvoidTraffic;
			var result2 = await realrs.Navi.CalcRouteAsync(realrs.RWPs, p, null);
			if (result2.ResultOk)
			{
				var duration = result.DurationSeconds - result2.DurationSeconds;
				var dist = result.LengthMeters - result2.LengthMeters;
				if (Math.Abs(dist) > 10)
				{
					string info = AppResources.TrafficDetour + string.Format(": {1}, {0}", Units.ToStringDuration(duration), Units.ToStringDist(dist));
					_route.Summary += ", " + info;
				}
				else if (duration > 60)
				{
					var info = AppResources.TrafficDelay + string.Format(": {0}", Units.ToStringDuration(duration));
					_route.Summary += ", " + info;
				}
			}
		}

		public void SetAlternativeRoute(int index)
		{
			// Drops the cached alternative track so it is rebuilt over the newly chosen result.
			_trackAlternatives = null;
			Navi.SetAlternativeRoute(index);
			Mark.Summary = Navi.Status.ResultSummaries[index];
		}
		public void ClearAlternatives()
		{
			// Uses _navi directly, so it changes nothing on the status when no Navi has been
			// built.
			TrackAlternatives = null;
			if (HasAlternatives)
			{
				_navi.Status.RoutesCount = 1;
			}
		}

		public bool HasAlternatives => _navi?.Status?.RoutesCount > 1;

		[JsonIgnore]
		public TrackEx TrackAlternatives
		{
			get
			{
				// Built lazily over Navi's alternative segments, with Tag pointing back to this
				// route.
				if (_trackAlternatives == null)
				{
					var t = new Track();
					t.Flags = FlagAutoCreate;
					DefaultStyles.ApplyDefaultStyle(DefaultStyles.StyleTypes.AlternativeRoute, t);
					_trackAlternatives = new TrackEx(t, null) { Track = Navi.AlternativeSegments, Tag = this };
				}
				return _trackAlternatives;
			}
			set
			{
				_trackAlternatives = value;
			}
		}
		private TrackEx _trackAlternatives;
		[JsonIgnore]
		public object AlternativeTrackInMap { get;  set; }

		public async Task ApplyAndCalcOffroadProfile(string profile_xml = null)
		{
			Exception ex = null;
			if (!string.IsNullOrEmpty(profile_xml))
			{
				// A parse error, a null profile or a profile without engine flags falls back to
				// the default offroad profile. Going through the Profile setter resets Navi when
				// the profile differs.
				Profile = profile_xml.DeserialiseXmlString<Profile>(out ex);
			}
			if (Profile == null || ex != null || (Profile.Flags == OptionFlags.EngineNone || Profile.Flags == 0))
			{
				Profile = Profile.CreateOffroadProfile;
			}
			await CalculateAsync(ReportProgressHelper.DummyReportProgress);
		}


		/// <summary>
		/// Styles the result directions, not RWPs. Only points with no symbol or with one of the
		/// four default route styles are restyled, so user styles stay. Start and destination get
		/// their own styles; intermediate destinations or flag-0 points get the on-route or the
		/// plain waypoint style; all others get the waypoint style plus the maneuver's symbol.
		/// </summary>
		void SymbolsFromManeuver()
		{
			var rwps = Navi.ResultDirectons;
			if (rwps.Count == 0)
				return;
			if (this.IsMeasurement()) return;
			rwps.First().ManeuverType = eManeuver.Start;
			rwps.Last().ManeuverType = eManeuver.Destination;

			var gs = DefaultStyles.GetDefaultStyle(DefaultStyles.StyleTypes.RouteStartWpStyle);
			var gw = DefaultStyles.GetDefaultStyle(DefaultStyles.StyleTypes.RouteWpStyle);
			var gp = DefaultStyles.GetDefaultStyle(DefaultStyles.StyleTypes.RouteWpStyleGarminShp);
			var gd = DefaultStyles.GetDefaultStyle(DefaultStyles.StyleTypes.RouteDestinationWpStyle);

			foreach (var rwp in rwps)
			{
				var hasNoSymbol = rwp.HasNoSymbol();
				var isStartWpStyle = rwp.IsSame(gs);
				var isWpStyle = rwp.IsSame(gw);
				var isWpOnRouteStyle = rwp.IsSame(gp);
				var isDestStyle = rwp.IsSame(gd);

				if (hasNoSymbol || isStartWpStyle || isWpStyle || isWpOnRouteStyle || isDestStyle)
				{
					if (rwp.ManeuverType == eManeuver.Start)
					{
						gs.CopyStyleToMark(rwp);
						continue;
					}
					if (rwp.ManeuverType == eManeuver.Destination)
					{
						gd.CopyStyleToMark(rwp);
						continue;
					}
					else if (rwp.ManeuverType == eManeuver.IntermidiateDest || rwp.Flags == 0)
					{
						if (rwp.IsIntermediatePoint)
							gp.CopyStyleToMark(rwp);
						else
							gw.CopyStyleToMark(rwp);
						continue;
					}
					else
					{
						gw.CopyStyleToMark(rwp);
						rwp.Symbol = ManeuverSymbols.GetSymbol(rwp.ManeuverType);
					}
				}
			}
		}

		void RenameStations()
		{
			int i = 0;
			foreach (RouteWaypoint w in RWPs)
			{
				//Info are usually in more detail then Summary
				if (string.IsNullOrEmpty(w.Summary)) 
					w.Summary = w.Info;

				// Pos is renumbered from 1. A name is replaced only when it is empty, numeric,
				// ends in "000" or begins with the map page title, e.g. a third point named "17"
				// becomes "003".
				w.Pos = ++i;
				if (
					string.IsNullOrEmpty(w.Name) || w.Name.EndsWith("000") || int.TryParse(w.Name, out _) || 
					w.Name.StartsWith(AppResources.MapPageTitle+" "))
				{
					w.Name = w.Pos.ToString("000");
				}
				
				// Each point is tied to this mark and given Id 0, so SaveAndRenumberPoints adds
				// them as new records.
				w.IdParent = Mark.Id;
				w.Id = 0;
			}
		}

		/// <summary>
		/// The routing options of the profile as text, for the route's info.
		/// </summary>
		public string RoutingOptionsInfo => Profile?.ToString();

		public Profile Profile
		{
			get { return _route.Profile; }
			set
			{
				// Only a real change (EqualsFull) clears the stored result track, flags a
				// recalculation and drops Navi.
				if (!_route.Profile.EqualsFull(value))
				{
					_route.Profile = value;
					_route.Navitrack = null; // the last result is not the new engine's
					NeedRecalc = true;
					Navi = null;//new version, so re-create Navi
				}
			}
		}
		/// <summary>
		/// The routing options of the profile as stored in the settings.
		/// </summary>
		public int NaviOptions
		{
			get { return (int)Profile.Flags; }
			// a new profile, so the change is seen (recalculation, new engine)
			set { Profile = new Profile((OptionFlags)value, Profile.RouterDb) { MoreOptions = Profile.MoreOptions, Blocked = Profile.Blocked, CurrentCourse = Profile.CurrentCourse }; }
		}

		/// <summary>
		/// The profile (vehicle) bits of the options, under their older names.
		/// </summary>
		public EnumsConsts.eFlags NaviProfile => (EnumsConsts.eFlags)(Profile.Flags & OptionFlags.VehicleMask);

		/// <summary>
		/// The engine bits of the options, under their older names.
		/// </summary>
		public EnumsConsts.eFlags NaviEngine => (EnumsConsts.eFlags)(Profile.Flags & OptionFlags.EngineMask);

		public bool CanUndo => Undo.CanUndo;
		public string QmrFile
		{
			// Changes RouterDb on the existing profile object; a null profile or an unchanged
			// value does nothing.
			get => _route.Profile?.RouterDb;
			set
			{
				if (_route.Profile != null && _route.Profile.RouterDb != value)
				{
					var p = _route.Profile;
					p.RouterDb = value;
					_route.Profile = p;
					NeedRecalc = true;
					Navi = null;//new version, so re-create Navi
				}
			}
		}

		[JsonIgnore]
		public INavi Navi
		{
			get
			{
				if (_navi == null)
				{
					// Stays NaviNone when no engine flag matches. Offroad is checked first, and
					// otherwise the first matching engine in this order wins if several bits are
					// set.
					_navi = new NaviNone();
					try
					{
						if (Profile.IsOffroad)
						{
							_navi = new NaviOffroad((Route)Mark, RWPs);
						}
						else if (Profile.HasFlag(OptionFlags.EngineOnroadGoogle))
						{
							_navi = new NaviGoogle(Mark as Route, RWPs);
						}
						else if (Profile.HasFlag(OptionFlags.EngineGraphhopper))
						{
							_navi = new NaviGraphhopper(Mark as Route, RWPs);
						}
						else if (Profile.HasFlag(OptionFlags.EngineOnroadBing))
						{
							_navi = new NaviBing(Mark as Route, RWPs);
						}
						else if (Profile.HasFlag(OptionFlags.EngineOSRM))
						{
							_navi = new NaviOsrm(Mark as Route, RWPs);
						}
						else if (Profile.HasFlag(OptionFlags.EngineOnroadQMR))
						{
							_navi = PlatformDependant.CreateQmrNavi(Mark as Route, RWPs, QmrFile);
						}
						else if (Profile.HasFlag(OptionFlags.EngineOnroadMicrosoft))
						{
							_navi = PlatformDependant.CreateHereNavi(Mark as Route, RWPs);
						}
						else if (Profile.HasFlag(OptionFlags.EngineOnroadTelogis))
						{
							_navi = PlatformDependant.CreateTelogisNavi(Mark as Route, RWPs);
						}
					}
					catch (Exception)
					{
						throw;
					}
				}
				return _navi;
			}
			set { _navi = value; }
		}

		/// <summary>
		/// Returns without writing for measurement routes, while a calculation runs, or without a
		/// view model or category. After a real calculation, the result directions replace RWPs and
		/// the track is stored as a blob; a changed point count forces a full save.
		/// </summary>
		public async Task Save(bool full_save)
		{
			if (this.IsMeasurement())
				return;//Don't save measurement...
			if (IsBusyRecalc)
			{
				return;
			}
			if (Viewmodel == null || Mark.IdCat == 0)
				return; //we are temporary routes (e.g. for start and dest buttons) and do not have yet a Viewmodel and category
			
			if (NeedFullsave)
				full_save = true;
			
			if (_navi != null && _navi.GetType() != typeof(NaviNone) && Navi.ResultDirectons != null && Navi.ResultDirectons.Count > 0)
			{
				if (!full_save && RWPs.Count != Navi.ResultDirectons.Count)
					full_save = true;
				RWPs = Navi.ResultDirectons;
				((Route)Mark).Navitrack = Navi.ResultTrack.ToBlob();
				if (_navidestMark != null && _navidestVm != null)//Updated Driven
				{
					_navidestMark.Flags |= FlagNaviDestDriven;
					_navidestMark.Modified = DateTime.Now.ToUniversalTime();
					_navidestVm.SetDefaultCategorieIfNull(_navidestMark);
					_navidestVm.SaveMark(_navidestMark);
				}
			}
			// The view model's returned Id is kept. The random ID is cleared after the first
			// write.
			Mark.Id = Viewmodel.SaveMark(Mark);
			if (full_save && Mark.Id != 0)
				SaveAndRenumberPoints();
			if (ID != 0)
				ID = 0;
			NeedFullsave = false;
		}
		/// <summary>
		/// Deletes every stored waypoint of the mark and re-adds them after renumbering; with Id 0
		/// it only renumbers in memory.
		/// </summary>
		private void SaveAndRenumberPoints()
		{
			if (Mark.Id != 0)
				Viewmodel.DeleteRouteWaypoints(Mark.Id, DeleteMode.Delete);
			RenameStations();
			if (Mark.Id != 0)
			{
				Viewmodel.SavePointsAdd(RWPs);

			}
		}

		public int GetStation_old_notused(int point_idx)
		{
			int station_idx = Navi.ResultTrack[point_idx].Pos - 1;
			if (Profile.IsOnroad)
			{
				int fix = station_idx;
				station_idx = 0;
				for (int i = 1; i < fix; i++)
				{
					if (Navi.ResultDirectons[i].Flags == 0)
						station_idx++;
				}
			}
			return station_idx;
		}

		public object Tag { get; set; }

		/// <summary>
		/// A new mark clone with the same view model and tour planner, and each waypoint cloned
		/// separately; undo history and Navi results are not carried over.
		/// </summary>
		public IMarkEx Clone
		{
			get
			{
				var ri = new RouteEx(Mark.Clone as Route, Viewmodel);
				ri.RWPs = new List<RouteWaypoint>();
				ri.TourPlanner = this.TourPlanner;
				foreach (var rwp in RWPs) 
					ri.RwpAdd(rwp.Clone as RouteWaypoint);
				return ri;
			}
		}

		internal void RwpAdd(RouteWaypoint rwp)
		{
			RWPs.Add(rwp);
		}

		public List<RouteWaypoint> JustStations()
		{
			return JustStations(RWPs);
		}

		/// <summary>
		/// Filters by IsRelevant into a new list that holds the same waypoint objects.
		/// </summary>
		public static List<RouteWaypoint> JustStations(List<RouteWaypoint> rwps)
		{
			return rwps.Where(rwp => rwp.IsRelevant).ToList();
		}

		public event PropertyChangedEventHandler PropertyChanged;
		private void NotifyPropertyChanged(string propertyName)
		{
			if (this.PropertyChanged != null)
			{
				this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		[JsonIgnore]
		public MoreData MoreData { get; set; }
		[JsonIgnore]
		public ITourPlanner TourPlanner { get; set; }

		public bool AddPoint(IMarkPoint point, int insert_at=int.MaxValue)
		{
			// Converts the point and appends it through AddRouteWp, recording an undo state.
			if (point != null)
				AddRouteWp(point.ToRwp());
			return false;
		}
		
		public void RemovePoints(List<IMarkPoint> points)
		{
		}

		public void ClearPoints()
		{
			// Once the list is empty NeedRecalc reads false again, and Summary shows the empty
			// text.
			this.RWPs.Clear();
			this.NeedRecalc = true;
		}

		public void ReloadAfterChange()
		{
			// Clears the cache and reads Count so the reload from the view model happens right
			// away.
			_rwps = null;
			var c = RWPs.Count; //loads the route
		}

		public int CountPoints()
		{
			if (RWPs != null) return RWPs.Count;
			return 0;
		}
	}
}
