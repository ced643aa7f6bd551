/*
 * Holds a track as an ordered list of point segments, where a point with Fp set starts a new
 * segment. Most index-based methods (GetPoint, HitLine, HitPoint, ClosestPoint, IndexOf,
 * InsertPoint) use one flattened index that runs across the segments in order, so each segment's
 * start index is the sum of the counts of the segments before it. GetList caches that flattened
 * list in _trpList, and SetDirty must be called after points or segments change so the cache is
 * rebuilt. The reduce, clip and clone methods return a separate Segments, while CloseAllFps,
 * RemovePoint, InsertPoint and the renumbering methods change the stored points in place.
 */
using LanraVia.Db;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanraVia.Geo
{
	/// <summary>
	/// Defines segments of Trackpoints
	/// </summary>
	public class Segments : List<Segment>
	{
		/// <summary>
		/// Flattened cache built by GetList, where null means it must be rebuilt; only SetDirty
		/// clears it, so adding, inserting or removing points leaves it stale until SetDirty is
		/// called.
		/// </summary>
		private List<Trackpoint> _trpList;

		public Segments() { }

		/// <summary>
		/// generate segment list from list of trackpoints marked with Fp=true
		/// </summary>
		/// <param name="points"></param>
		public Segments(IEnumerable<Trackpoint> points)
		{
			Segment segment = null;
			foreach (var trp in points)
			{
				// The null check makes the first point open a segment even without Fp; for
				// example, Fp flags false, true, false, true give segments [p0], [p1, p2], [p3].
				if (trp.Fp || segment == null)
				{
					if (segment != null)
					{
						Add(segment);
					}
					segment = new Segment(); // new segment
				}

				segment.Add(trp);
			}
			if (segment != null)
			{
				Add(segment);
			}
		}

		public Segments(Coordinate coo)
		{
			var seg = new Segment();
			seg.Add(new Trackpoint() { Coordinate = coo });
			this.Add(seg);
		}

		public Segment AllJoined()
		{
			// Zero segments give null and one segment returns that same instance; otherwise a new
			// segment concatenates all points in order.
			if (Count <= 1) return this.FirstOrDefault();

			var seg = new Segment();
			foreach (var s in this)
			{
				seg.AddRange(s);
			}
			return seg;
		}

		/// <summary>
		/// Only the first segment is checked, so later non-empty segments do not make this false.
		/// </summary>
		public bool IsEmpty { get { return this.FirstOrDefault() == null || this.FirstOrDefault().Count == 0; } }

		/// <summary>
		/// remove Trackpoints that are too close using approximation, remove short line segments
		/// </summary>
		/// <param name="min_distance_degree"></param>
		/// <returns></returns>
		public Segments Reduced(double min_distance_degree)
		{
			// A zero distance returns this instance itself, not a copy.
			if (min_distance_degree == 0) return this;
			Segments reduced = new Segments();
			foreach (var s in this)
			{
				var rs = s.Reduced(min_distance_degree);
				// Segments whose reduced length is not above the threshold are dropped, so the
				// result can hold fewer segments or none.
				if (rs.LengthDegree > min_distance_degree) // ignore very short segments
				{
					reduced.Add(rs);
				}
			}
			return reduced;
		}

		/// <summary>
		/// Close all break points
		/// </summary>
		/// <returns></returns>
		public int CloseAllFps()
		{
			int count = 0;
			foreach (var s in this)
			{
				foreach (Trackpoint trp in s)
				{
					if (trp.Fp == true)
					{
						trp.Fp = false;
						count++;
					}
				}
			}
			return count;
		}

		/// <summary>
		/// remove Trackpoints that are too close using approximation (faster)
		/// </summary>
		/// <param name="min_distance_degree"></param>
		/// <param name="countpointsreduced"></param>
		/// <returns></returns>
		public Segments ReducedSimple(double min_distance_degree, out int countpointsreduced)
		{
			var list = new Segments();

			foreach (var s in this)
			{
				list.Add(s.ReducedSimple(min_distance_degree));
			}
			var cbefore = CountPoints;
			var cafter = list.CountPoints;
			// The reduced count is the flattened point total before minus after, for example 120 -
			// 85 = 35.
			countpointsreduced = cbefore - cafter;

			return list;
		}

		/// <summary>
		/// scan backwards from start until at least the wanted distance is covered
		/// direction measured to the end of the track
		/// clips all segments after the clipped segment
		/// </summary>
		/// <param name="startidx"></param>
		/// <param name="lengthmeter"></param>
		/// <returns></returns>
		public Segments ClipSegment(int startidx, double lengthmeter)
		{
			// Only the first segment is clipped and the result holds just that segment; an empty
			// list throws from the indexer.
			var seg0 = this[0].ClipSegment(startidx, lengthmeter);

			var result = new Segments { seg0 };
			return result;
		}

		public void SetDirty()
		{
			_trpList = null;
			foreach (var segment in this)
			{
				// Each segment holds its own cached data, so it is cleared along with this list's
				// flattened cache.
				segment.SetDirty();
			}
		}

		public void Add(Segments segments)
		{
			// Null arguments are ignored here and in Add(Segment), so callers can pass optional
			// results directly.
			if (segments == null) return;

			foreach (var planned in segments)
			{
				Add(planned);
			}
		}

		public void Add(Segment seg)
		{
			if (seg == null) return;

			base.Add(seg);
		}

		public void RemovePoints(IEnumerable<IMarkPoint> points)
		{
			foreach (var p in points)
			{
				RemovePoint(p);
			}
		}

		public void RemovePoint(IMarkPoint point)
		{
			foreach (var seg in this)
			{
				// Stops at the first segment that contains the point, so at most one point is
				// removed per call; a segment emptied this way stays in the list.
				var found = seg.FindPoint(point);
				if (found != null)
				{
					seg.Remove(found);
					return;
				}
			}
		}

		public Coordinate LabelPoint()
		{
			// An empty track yields a default Coordinate rather than null; two or more points use
			// only the first two.
			if (CountPoints == 0)
				return new Coordinate();

			if (CountPoints == 1)
				return GetPoint(0).Coordinate;

			var a = GetPoint(0).Coordinate;
			var b = GetPoint(1).Coordinate;

			return Calculations.CalcMiddleVector(a, b);
		}

		public IMarkPoint FirstMarkPoint { get { return this.FirstOrDefault()?.FirstOrDefault(); } }
		public IMarkPoint LastMarkPoint { get { return this.LastOrDefault()?.LastOrDefault(); } }
		public IMarkPoint GetPoint(int index)
		{
			int idx = index;
			foreach (var seg in this)
			{
				if (seg?.Count > 0)
				{
					// Example: segment counts 3 and 2 with index 4: 4 is outside 0..2, so idx
					// becomes 1 and the second segment returns its point 1. Null or empty segments
					// are skipped, and out-of-range indexes give null.
					if (idx.IsBetween(0, seg.Count - 1))
					{
						return seg[idx];
					}
					idx -= seg.Count;
				}
			}
			return null;
		}

		public List<IMarkPoint> GetPointsInArea(LocationArea area)
		{
			var list = new List<IMarkPoint>();
			foreach (var seg in this)
			{
				list.AddRange(seg.Where((p) => area.IsPointIn(p.Coordinate)));
			}
			return list;
		}

		public bool IsRoute { get { return Count > 0 && this[0].RouteWP != null; } }

		public void RemoveFirstpoint()
		{
			var seg = this.FirstOrDefault();
			if (seg?.Count > 0)
			{
				seg.RemoveAt(0);
				if (seg.Count == 0)
				{
					RemoveAt(0);
				}
			}
		}

		public int CountPoints
		{
			get
			{
				int sum = 0;
				foreach (var s in this)
				{
					sum += s.Count;
				}
				return sum;
			}
		}

		public Coordinate FirstPoint
		{
			get
			{
				if (Count > 0)
				{
					return this[0].FirstOrDefault()?.Coordinate;
				}
				return null;
			}
		}

		public Coordinate LastPoint
		{
			get
			{
				if (Count > 0)
				{
					return this[Count - 1].LastOrDefault()?.Coordinate;
				}
				return null;
			}
		}

		public LocationArea BoundingBox
		{
			get
			{
				var ba = new LocationArea();
				foreach (var seg in this)
				{
					ba.Join(seg.BoundingBox);
				}
				return ba;
			}
		}

		public int HitLine(Coordinate coo, double dist_delta_degree, bool return_idx_start_of_line = true)
		{
			int idx = 0;
			foreach (var seg in this)
			{
				var i = seg.HitLine(coo, dist_delta_degree, return_idx_start_of_line);
				// The first segment with a hit wins, not the nearest hit, and its local index is
				// shifted by the counts of earlier segments.
				if (i >= 0)
				{
					return idx + i;
				}
				idx += seg.Count;
			}
			return -1;
		}

		public int HitPoint(Coordinate coo, double delta_degree = 0.00001)
		{
			int idx = 0;
			foreach (var seg in this)
			{
				var i = seg.HitPoint(coo, delta_degree);
				if (i >= 0)
				{
					return idx + i;
				}
				idx += seg.Count;
			}
			return -1;
		}

		/// <summary>
		/// Find closest point (as index of trackpoint)
		/// </summary>
		/// <param name="coo"></param>
		/// <param name="dist_meter"></param>
		/// <param name="closestpoint"></param>
		/// <returns></returns>
		public int ClosestPoint(Coordinate coo, out double dist_meter, out Coordinate closestpoint)
		{
			int closest = -1, pos, idx = 0;
			dist_meter = double.MaxValue;
			closestpoint = null;

			foreach (var seg in this)
			{
				pos = seg.ClosestPoint(coo, out double dist);
				// A strictly smaller distance is required, so on ties the earlier point is kept;
				// with no match the result is -1, the distance stays double.MaxValue and the point
				// null.
				if (pos >= 0 && dist < dist_meter)
				{
					dist_meter = dist;
					closest = idx + pos;
					closestpoint = seg[pos].Coordinate;
				}
				idx += seg.Count;
			}

			return closest;
		}

		public int ClosestPointTime(IMarkPoint point, int offset_seconds, out int delta_seconds)
		{
			var list = GetList();
			var len = list.Count;
			int closest = -1;
			delta_seconds = int.MaxValue;
			for (var i = 0; i < len; i++)
			{
				// The offset is added to each track point's time, and the difference is truncated
				// to whole seconds; an empty track returns -1.
				var dt = (int)Math.Abs((point.Datetime - list[i].Datetime.AddSeconds(offset_seconds)).TotalSeconds);
				if (dt < delta_seconds)
				{
					delta_seconds = dt;
					closest = i;
				}
			}
			return closest;
		}

		public void InterpolateTime(IMarkPoint point, int pointidx, int offset_seconds)
		{
			//https://stackoverflow.com/questions/12192486/find-point-position-at-specific-time-between-two-other-points

			//Find closest point, it can be ahead or after point
			//Calculate delta_t = point.Datetime-this[pointidx-1|pointidx+1].Datetime
			//if delta_t<point.Datetime-this[pointidx+1|pointidx-1].Datetime use this[pointidx-1|pointidx+1] as endpoint
			// p2=endpoint

			var list = GetList();
			var len = list.Count;
			var dt = point.Datetime.AddSeconds(offset_seconds);
			int idx2 = 0;

			// The end points have only one neighbour; otherwise the neighbour whose time is closer
			// to the shifted time is used. At least two points are needed.
			if (pointidx == 0)
				idx2 = 1;
			else if (pointidx == len - 1)
				idx2 = len - 2;
			else
			{
				var dt1 = (int)Math.Abs((dt - list[pointidx - 1].Datetime).TotalSeconds);
				var dt2 = (int)Math.Abs((dt - list[pointidx + 1].Datetime).TotalSeconds);

				idx2 = dt1 < dt2 ? pointidx - 1 : pointidx + 1;
			}

			var a = list[pointidx].Coordinate;
			var b = list[idx2].Coordinate;

			double dts1 = Math.Abs((dt - a.Datetime).TotalSeconds);
			double dts2 = Math.Abs((dt - b.Datetime).TotalSeconds);

			// The factor is the share of time from a, for example 10 s from a and 30 s from b give
			// 0.25, so the point moves 25% of the distance from a toward b.
			double dfactor = dts1 / (dts1 + dts2);
			var course = Calculations.CalcCourse(a, b);
			var dist = Calculations.CalcDistanceMeter(a, b);
			var newpos = Calculations.CalcPointDistCourse(a, dist * dfactor, course);

			point.Lat = newpos.Latitude;
			point.Lon = newpos.Longitude;
		}

		/// <summary>
		/// find point in list and return in flattened seglist
		/// </summary>
		/// <param name="point"></param>
		/// <returns></returns>
		public int IndexOf(IMarkPoint point)
		{
			int idx = 0;
			foreach (var seg in this)
			{
				var i = seg.IndexOf(point);
				if (i != -1)
				{
					return idx + i;
				}
				idx += seg.Count;
			}
			return -1;
		}

		public List<Trackpoint> GetList()
		{
			// Built once and reused until SetDirty; each point is cast to Trackpoint.
			if (_trpList == null)
			{
				_trpList = new List<Trackpoint>();
				foreach (var seg in this)
				{
					foreach (var p in seg)
					{
						_trpList.Add((Trackpoint)p);
					}
				}
			}
			return _trpList;
		}

		public List<Trackpoint> GetRenumberedList(int trackid)
		{
			var trplist = new List<Trackpoint>();
			int pos = 0;
			foreach (var seg in this)
			{
				foreach (var trp in seg)
				{
					//Pos is indexing all trackpoints continously
					trp.Pos = ++pos;
					trp.IdParent = trackid;
					trplist.Add((Trackpoint)trp);
				}
			}

			return trplist;
		}

		public void RenumberPos()
		{
			int pos = 0;
			foreach (var seg in this)
			{
				foreach (var trp in seg)
				{
					trp.Pos = ++pos;
				}
			}
		}

		public void InsertPoint(Trackpoint newtrp, int insert_at)
		{
			int cntbefore = 0;
			foreach (var seg in this)
			{
				int pos = 0;
				foreach (var trp in seg)
				{
					// Inserts before the point now at the flattened index, within its segment; for
					// example, counts 2 and 3 with insert_at 3 insert at position 1 of the second
					// segment.
					if (cntbefore == insert_at)
					{
						seg.Insert(pos, newtrp);
						return;
					}
					pos++;
					cntbefore++;
				}
			}
			// An index at or beyond the point count, or a negative one, appends instead.
			AddPoint(newtrp);
		}

		public void AddPoint(Trackpoint trp)
		{
			Segment seg;
			// Follows the same rule as the constructor: an empty list or an Fp point opens a new
			// segment, otherwise the point joins the last one.
			if (Count == 0 || trp.Fp)
			{
				seg = new Segment();
				Add(seg);
			}
			else
			{
				seg = this[Count - 1];
			}

			seg.Add(trp);
		}

		public Segments Clone
		{
			get
			{
				// The clone starts with no flattened cache, so it builds its own on first use.
				var clone = new Segments();
				foreach (var seg in this)
				{
					clone.Add(seg.Clone);
				}
				return clone;
			}
		}
	}
}
