/*
 * Extension helpers for marks, their view-model wrappers, selections and view models. They convert
 * point marks to route waypoints or trackpoints. They clone marks with or without database ids and
 * point lists, and test whether two marks, selections or databases are the same. Other helpers
 * read flags and find a tour's first or last point. Many calls hand off to DbHelper or the owning
 * ViewModel. The only shared state is the static Random and the counter behind the two new-ID
 * properties.
 */
using System.Linq;
using System;
using LanraVia.Db.Statistic;
using LanraVia.Geo;
using LanraVia.Db.Style;
using System.Threading.Tasks;
using LanraVia.Portal;
using LanraVia.Localization;

namespace LanraVia.Db
{
	public static class DbExtensions
	{
		/// <summary>
		/// Shared by NewRandomID. Each read draws a non-negative int, and two reads can return the
		/// same value.
		/// </summary>
		static Random _random = new Random();
		/// <summary>
		/// Backs NewNextID. It starts at 0 for each run of the process.
		/// </summary>
		static int _nextid = 0;

		public static void Move(this IMarkPoint markpoint, Coordinate newlocation)
		{
			markpoint.Lat = newlocation.Latitude;
			markpoint.Lon = newlocation.Longitude;

			// mostly, algorithms doesn't do anything with altitude, thus keep existing altitude value
			if (newlocation.Altitude != 0)
				markpoint.Alt = newlocation.Altitude;
		}

		public static bool IsFromDeletedTable(this IMarkEx markex)
		{
			if (markex.Viewmodel == null || markex.Mark.IdCat == 0)
				return false;

			// A category id that the view model cannot resolve is treated the same as a deleted
			// category.
			var cat = markex.Viewmodel.GetCategorie(markex.Mark.IdCat);
			return cat == null || cat.Deleted;
		}

		public static RouteWaypoint ToRwp(this IMarkPoint markpoint)
		{
			return (markpoint as IMark).ToRwp();
		}

		public static RouteWaypoint ToRwp(this IMark mark)
		{
			// do not copy Name or Source
			if (mark is RouteWaypoint) return (RouteWaypoint)mark.Clone;
			// A waypoint uses its own conversion. Any other mark that is not a point mark returns
			// null.
			if (mark is Waypoint) return (mark as Waypoint).ToRwp;

			var markpoint = mark as IMarkPoint;
			if (markpoint == null) return null;

			var rwp = new RouteWaypoint { Coordinate = markpoint.Coordinate, Info = mark.Info, Links = mark.Links, Flags = mark.Flags };
			var stylemark = (mark as IMarkStyle);
			// The style is copied only when the source mark carries one. Otherwise the new
			// waypoint keeps its default style.
			if (stylemark != null)
				stylemark.CopyStyleToStyle(rwp);
			return rwp;
		}

		public static Trackpoint ToTrp(this IMarkPoint markpoint)
		{
			return (markpoint as IMark).ToTrp();
		}

		public static Trackpoint ToTrp(this IMark mark)
		{
			if (mark is Trackpoint) return (Trackpoint)mark.Clone;

			var markpoint = mark as IMarkPoint;
			if (markpoint == null) return null;

			// This copies the same fields as ToRwp except the style.
			return new Trackpoint { Coordinate = markpoint.Coordinate, Info = mark.Info, Links = mark.Links, Flags = mark.Flags };
		}

		public static EnumsConsts.eDatatypes Datatype(this IMark mark) => DbHelper.Datatype(mark);

		public static IMarkEx NewMarkEx(this IMark mark, ViewModel viewmodel) => DbHelper.NewMarkEx(mark, viewmodel);

		/// <summary>Names a copy of a mark: its name with " copy" appended.</summary>
		public static void AssignDuplicateName(this IMarkEx markex)
		{
			// The appended text is read from AppResources. A mark named "Camp" becomes "Camp", a
			// space, then that text.
			markex.Mark.Name = markex.Mark.Name + " " + AppResources.TextDuplicate;
		}

		/// <summary>Name of one record of the datatype, starting with a capital letter.</summary>
		public static string DatatypeToStringProperCase(this EnumsConsts.eDatatypes datatype)
		{
			var name = DbHelper.DatatypeToString(datatype);
			// A null or empty name is returned unchanged. Otherwise "waypoint" becomes "Waypoint".
			return string.IsNullOrEmpty(name) ? name : char.ToUpper(name[0]) + name.Substring(1);
		}

		public static Coordinate Coordinate(this IMark mark)
		{
			var pmark = mark as IMarkPoint;
			return pmark?.Coordinate;
		}

		public static Coordinate Coordinate(this IMarkEx markex)
		{
			// For a point, this is its own coordinate. For a mark with points, it is the track's
			// first point, or null when there is no track. Every other kind returns null.
			if (markex is IMarkPointEx)
				return (markex.Mark as IMarkPoint).Coordinate;
			else if (markex is IMarkWithPointsEx)
				return (markex as IMarkWithPointsEx).Track?.FirstPoint;
			return null;
		}

		public static string UidString(this IMarkEx markex)
		{
			return UID.Create(markex).ToString();
		}

		public static string ToStringWithName(this IMarkEx markex)
		{
			// A point inside a parent prints as "Parent/Child". Anything without a parent prints
			// just its own name.
			return markex.Parent() != null ? markex.Parent().Mark.Name + "/" + markex.Mark.Name : markex.Mark.Name;
		}

		public static IMarkEx Parent(this IMarkEx markex)
		{
			// Only point wrappers have a parent. Every other wrapper returns null.
			return (markex as IMarkPointEx)?.Parent;
		}

		public static int NewRandomID { get { return _random.Next(); } }

		public static int NewNextID
		{
			get
			{
				// Counts up within the process, so the first read gives 1 and the second gives 2.
				_nextid++;
				return _nextid;
			}
		}

		public static string GetCatName2(this IMarkEx markex)
		{
			// Trim drops the leading space when Name2 is empty.
			return (markex.Name2 + " " + DbHelper.DatatypesToString(markex.Datatype)).Trim();
		}

		public static IMarkEx FirstPoint(this IMarkEx markex)
		{
			if (markex is RouteEx)
			{
				// The waypoint is wrapped in a new RouteWaypointEx tied to the route, so an empty
				// route returns null.
				var rwp = (markex as RouteEx).RWPs.FirstOrDefault();
				if (rwp != null)
					return new RouteWaypointEx(rwp, markex as RouteEx);
			}
			else if (markex is TrackEx)
			{
				var coo = markex.Track.FirstPoint;
				if (coo != null)
					return new TrackpointEx(new Trackpoint { Coordinate = coo }, (markex as TrackEx));
			}
			else if (markex is WaypointEx)
				return markex;
			return null;
		}

		public static IMarkEx LastPoint(this IMarkEx markex)
		{
			if (markex is RouteEx)
			{
				var rwp = (markex as RouteEx).RWPs.LastOrDefault();
				if (rwp != null)
					return new RouteWaypointEx(rwp, markex as RouteEx);
			}
			else if (markex is TrackEx)
			{
				var coo = markex.Track.LastPoint;
				if (coo != null)
					return new TrackpointEx(new Trackpoint { Coordinate = coo }, (markex as TrackEx));
			}
			else if (markex is WaypointEx)
				return markex;
			return null;
		}

		public static bool IsPoiSource(this IMarkEx markex)
		{
			return (markex as MapEx)?.PoiSource != null;
		}

		public static bool IsMapCalibrated(this IMarkEx markex)
		{
			// This casts Mark to MapItem, so it may only be called for map entries.
			return ((MapItem)markex.Mark).Calibration.IsCalibrated;
		}

		public static bool IsChildOf(this IMarkEx childmarkex, IMarkEx parentmarkex)
		{
			// Marks in different view models are never related. A FileEx parent contains every
			// mark in its own view model.
			if (childmarkex.Viewmodel != parentmarkex.Viewmodel)
				return false;

			if (parentmarkex is FileEx)
				return true;

			if (parentmarkex is CatEx)
				return childmarkex.Mark.IdCat == parentmarkex.Mark.Id;
			return false;
		}

		public static bool IsStandardDb(this IMark mark)
		{
			return (mark is FileItem) && ((FileItem)mark).IsStandardDb;
		}

		public static bool IsEditable(this IMarkEx markex)
		{
			if (markex is DrawingEntityEx) return true;
			// Marks that are not yet saved, with Id 0 or below, are not editable even when
			// writable.
			return !markex.IsReadOnly && markex.Mark.Id > 0;
		}

		public static bool IsMeasurement(this IMarkEx markex)
		{
			return markex.Mark.Flags.IsFlagSet(iMark.EEdit.IsMeasurement);
		}

		public static bool IsInternalMap(this IMarkEx markex)
		{
			return markex is MapEx && markex.Mark.Flags.IsFlagSet(iMark.EInternal.ID);
		}

		public static bool IsInternal(this IMarkEx markex)
		{
			return markex.Mark.Flags.IsFlagSet(iMark.EInternal.ID);
		}

		public static bool IsCursor(this IMarkEx markex)
		{
			return markex.Mark.Flags.IsFlagSet(iMark.EInternal.IsCursor);
		}

		public static bool IsMyLocation(this IMarkEx markex)
		{
			return markex.Mark.Flags.IsFlagSet(iMark.EInternal.IsMyLocation);
		}

		public static bool IsHidden(this object markexobject)
		{
			var markex = markexobject as IMarkEx;
			if (markex == null)
				return false;

			// Only the direct parent is checked, so a hidden grandparent does not hide the mark.
			if (markex.Hidden)
				return true;

			var parent = markex.Parent();
			if (parent != null && parent.Hidden)
				return true;

			return false;
		}

		/// <summary>
		/// is good when comparing MarkEx in lists e.g. seacrh for equal tour. Important to check both ID
		/// </summary>
		public static bool IsSame(this IMarkEx markex, IMarkEx othermarkex)
		{
			if (markex?.Mark == null || othermarkex?.Mark == null)
				return false;

			// After the equality test, the datatype and Id must match before any other rule is
			// tried.
			if (markex.Equals(othermarkex))
				return true;

			if (markex.Datatype != othermarkex.Datatype)
				return false;
			if (markex.Mark.Id != othermarkex.Mark.Id)
				return false;

			// Both marks come from a database. They must also share a category and a view model
			// name, so the same Id in two files does not match.
			if (markex.Mark.Id > 0 && othermarkex.Mark.Id > 0) // list items from db: only if same db
				return markex.Mark.Id == othermarkex.Mark.Id && markex.Mark.IdCat == othermarkex.Mark.IdCat && markex.Viewmodel?.Name == othermarkex.Viewmodel?.Name;

			if (markex.ID > 0 && othermarkex.ID > 0) // markex for navigation, same mark from the same data, points to the same table? point inside another mark or file
				return markex.ID == othermarkex.ID;

			// Name<>"" AND Id<=0
			if (!string.IsNullOrEmpty(markex.Mark.Name) && markex.Mark.Name == othermarkex.Mark.Name)
				return true;

			// Source<>"" AND Id<=0
			if (!string.IsNullOrEmpty(markex.Mark.Source) && markex.Mark.Source == othermarkex.Mark.Source)
				return true;

			return false;
		}
		public static bool IsSame(this IMark mark, IMark othermark)
		{
			if (mark == null || othermark == null)
				return false;

			// If either mark has a database Id, Id, Name and IdCat must all match. Two unsaved
			// marks that are not files never count as the same.
			if ((mark.Id > 0) || (othermark.Id > 0))
				return (mark.Id == othermark.Id) && (mark.Name == othermark.Name) && (mark.IdCat == othermark.IdCat);

			if (mark is FileItem)
				return mark.Source == othermark.Source;

			return false;
		}

		public static string JoinedSummary(this Selection selection)
		{
			// summary of type 
			if (selection.IsTracks)
			{
				var jointrackstat = new StatsManager();
				// Track statistics are merged through StatsManager.Join, one track at a time.
				foreach (var markex in selection)
					jointrackstat.Join(new StatsManager(markex.Track));
				return DbHelper.CountRecords(EnumsConsts.eDatatypes.Track, selection.Count) + ": " + jointrackstat.Summary;
			}
			else if (selection.IsRoutes)
			{
				IStatistic jointroutestat = new Route();
				var countpoints = 0;
				foreach (var markex in selection)
				{
					// Route lengths and durations are summed by hand. The duration is cut to whole
					// seconds when it is formatted.
					var routestat = markex.Mark as IStatistic;
					jointroutestat.LengthMeters += routestat.LengthMeters;
					jointroutestat.DurationSeconds += routestat.DurationSeconds;
					countpoints += ((RouteEx)markex).CountPoints();
				}
				return DbHelper.CountRecords(EnumsConsts.eDatatypes.Route, selection.Count) + ": " + string.Format(AppResources.TextRouteSummary, Units.ToStringDist(jointroutestat.LengthMeters), Units.ToStringDuration(new TimeSpan(0, 0, (int)jointroutestat.DurationSeconds)), countpoints);
			}
			else return string.Empty;
		}

		public static bool IsSame(this Selection selection, Selection otherselection)
		{
			if (selection == null || otherselection == null)
				return false;

			// if count different, definitively not the same 
			if (selection.Count != otherselection.Count)
				return false;

			// The comparison depends on order. The same marks in a different order do not match.
			for (int i = 0; i < selection.Count; i++)
				if (!selection[i].IsSame(otherselection[i]))
					return false;

			return true;
		}

		public static bool IsSame(this ViewModel viewmodel, ViewModel otherviewmodel)
		{
			if (viewmodel == null || otherviewmodel == null)
				return false;

			// Two view models are the same when EqualCaseInvariant reports their Paths as equal.
			return viewmodel.Path.EqualCaseInvariant(otherviewmodel.Path);
		}

		/// <summary>
		/// good for clipboard, and extra-plan
		/// </summary>
		/// <param name="markex"></param>
		/// <returns></returns>
		public static IMarkEx FullClone(this IMarkEx markex)
		{
			var result = markex.Clone;
			// ID, Mark and Viewmodel are set explicitly after Clone. This lets the copy keep the
			// original's identity, so IsSame can still match it.
			result.ID = markex.ID;
			result.Mark = markex.Mark.FullClone();
			result.Viewmodel = markex.Viewmodel;
			return result;
		}

		public static IMark FullClone(this IMark mark)
		{
			var result = mark.Clone;
			result.Id = mark.Id;
			result.IdCat = mark.IdCat;
			if (result is IMarkPoint)
				((IMarkPoint)result).IdParent = ((IMarkPoint)mark).IdParent;
			return result;
		}

		public static IMarkEx FullCloneFromDb(this IMarkEx markex)
		{
			// This reloads the mark from the database by Id and datatype, and keeps the point's
			// parent.
			return DbHelper.NewMarkEx(markex.Viewmodel.GetMark(markex.Mark.Id, markex.Datatype), markex.Viewmodel, null, (markex as IMarkPointEx)?.Parent);
		}

		// needed for clipboard
		public static IMarkEx FullCloneWithPoints(this IMarkEx markex)
		{
			var result = markex.FullClone();
			if (result is RouteEx)
			{
				(result as RouteEx).RWPs = (markex as RouteEx).RWPs.Select(r => FullClone(r) as RouteWaypoint).ToList();
				(result.Mark as Route).Navitrack = markex.Track.FirstOrDefault()?.ToBlob();
			}
			else if (result is TrackEx)
				result.Track = markex.Track.Clone;
			return result;
		}

		public static bool IsActiveRoute(this IMarkEx markex)
		{
			return (markex is RouteEx) && (markex.Mark.Flags.IsFlagSet(iMark.EFlags.DefaultRoute));
		}

		public static bool IsSharedLocation(this IMarkEx markex)
		{
			return markex is WaypointEx && ((Waypoint)markex.Mark).IsSharedLocation;
		}

		public static bool IsTourNeedFullDownload(this IMarkEx markex)
		{
			if (markex is TrackEx || markex is RouteEx)
			{
				// is partially downloaded
				if (markex.Mark.Flags == (uint)EType.OnlywithPoints)
					return !string.IsNullOrEmpty(markex.Mark.Source);
			}
			return false;
		}

		public async static Task MakeSureTourIsDownloaded(this IMarkEx markex, ReportProgressDelegate progress = null)
		{
			if (!markex.IsTourNeedFullDownload()) return;
			progress?.Invoke(AppResources.MessageDownloadFull + " " + markex.Mark.Name, eReportStatus.Busy, 0);
			// The mark's Source is fetched as text and handed to the portal to complete the tour.
			var result = await HelperWeb.DownloadAsyncResult(markex.Mark.Source, HelperWeb.eWhat.text);
			if (result.IsOk)
				await OnlinePortal.FullDataDownloaded(markex, result.ResultAsString, progress);
			else
				progress?.Invoke(result.ErrorMessage, eReportStatus.Error, 0);
		}

		public static Connection Connection(this IMarkEx markex)
		{
			// A Connection mark returns itself. A folder returns the connection it holds.
			if (markex.Mark is Connection connection)
				return connection;
			else if (markex.Mark is FolderItem)
				return (markex.Mark as FolderItem).Connection;
			return null;
		}

		public static bool IsQvma(this IMarkEx markex)
		{
			// True only when the capabilities are exactly upload plus download databases. Any
			// extra capability makes it false.
			return (markex.Mark as GpsDevice)?.ExternalDataProvider?.Capabilities == (Capabilities.UploadDatabases | Capabilities.DownloadDatabases);
		}

		public static IExternalDataProvider ExternalDataProvider(this IMarkEx markex)
		{
			// The checks run in order: FileItem, then ConnectionEx, then GpsDevice. The first
			// match wins.
			if (markex.Mark is FileItem)
				return ((FileItem)markex.Mark).ExternalDataProvider;
			else if (markex is ConnectionEx)
				return ((ConnectionEx)markex).ExternalDataProvider;
			else if (markex.Mark is GpsDevice)
				return ((GpsDevice)markex.Mark).ExternalDataProvider;
			return null;
		}

		public static void CopyStatistics(this IStatistic source, IStatistic dest)
		{
			// Point count, start time, length and duration are assigned from source to dest before
			// Statistics is handled.
			dest.CountPoints = source.CountPoints;
			dest.StartTime = source.StartTime;
			dest.LengthMeters = source.LengthMeters;
			dest.DurationSeconds = source.DurationSeconds;
			if (source.Statistics != null && dest.Statistics != null)
			{
				source.Statistics.TotalCalories = dest.Statistics.TotalCalories;
				source.Statistics.Sport = dest.Statistics.Sport;
			}
			dest.Statistics = source.Statistics;
		}
	}
}
