/*
 * Simplifies a polyline of LatLon points with the Ramer–Douglas–Peucker method and reports the
 * elapsed time through a ref parameter. Reduce returns the kept points in their input order, or
 * null when there are too few points. Reduce sets up the kept-index list with both endpoints and
 * squares the tolerance. The recursive DoReduce splits each range at its farthest point.
 * PerpendicularDistance returns a squared distance in degrees, which is why it is compared with
 * the squared tolerance.
 */
using LanraVia.Qmv;
using System;
using System.Collections.Generic;

namespace LanraVia.Geo
{
    public class DouglasPeucker
    {
        //https://en.wikipedia.org/wiki/Ramer–Douglas–Peucker_algorithm

        public static List<LatLon> Reduce(List<LatLon> points, double tolerance, ref double milliseconds)
        {
            int minItems = 5;

            if (points == null || points.Count < minItems)
            {
                return null;
            }

            var dt = DateTime.Now;

            int firstPoint = 0;
            int lastPoint = points.Count - 1;

            var pointIndexsToKeep = new List<int>();

            // Trailing points equal to the first point, as in a closed ring, are cut from the
            // working range, but their indices are still kept. For example, with 8 points where
            // the last equals the first, lastPoint drops from 7 to 6 and index 7 stays in the
            // result.
            for (; lastPoint > firstPoint && points[firstPoint].Equals(points[lastPoint]); lastPoint--)
            {
                pointIndexsToKeep.Add(lastPoint);
            }
            // The check runs after trimming and returns null without setting milliseconds. Five
            // untrimmed points give lastPoint 4, and 4 < 5, so they also return null.
            if (lastPoint - firstPoint < minItems)
            {
                return null;
            }
            pointIndexsToKeep.Add(lastPoint);

            pointIndexsToKeep.Add(firstPoint);

            // Squaring the tolerance once lets every comparison use squared distances without
            // taking a square root.
            double tolearance_pow2 = tolerance * tolerance;

            DoReduce(points, firstPoint, lastPoint, tolearance_pow2, ref pointIndexsToKeep);

            var list = new List<LatLon>();
            // Recursion adds split indices depth-first rather than in order, so sorting restores
            // the original point order.
            pointIndexsToKeep.Sort();

            foreach (int nr in pointIndexsToKeep)
                list.Add(points[nr]);

            milliseconds = (DateTime.Now - dt).TotalMilliseconds;

            return list;
        }

        /// <summary>
        /// Scans firstPoint up to lastPoint-1 for the point with the largest squared distance to
        /// the chord. If that point exceeds the tolerance, it is kept and both halves are reduced
        /// the same way. The endpoints of each range are already in the list, so they are not added
        /// again.
        /// </summary>
        private static void DoReduce(List<LatLon> points, int firstPoint, int lastPoint, double tolearance_pow2, ref List<int> pointIndexsToKeep)
        {
            double maxDistance = 0;
            int indexFarthest = 0;

            for (int idx = firstPoint; idx < lastPoint; ++idx)
            {
                double distance = PerpendicularDistance(points[firstPoint], points[lastPoint], points[idx]);
                if (distance > maxDistance)
                {
                    maxDistance = distance;
                    indexFarthest = idx;
                }
            }

            // indexFarthest stays 0 when no point lies off the chord, because the start point's
            // own distance is 0 and never beats the initial maximum.
            if (maxDistance > tolearance_pow2 && indexFarthest != 0)
            {
                pointIndexsToKeep.Add(indexFarthest);

                DoReduce(points, firstPoint, indexFarthest, tolearance_pow2, ref pointIndexsToKeep);
                DoReduce(points, indexFarthest, lastPoint, tolearance_pow2, ref pointIndexsToKeep);
            }
        }

        /// <summary>
        /// Projects the point onto the segment, with param as its position along the chord, and
        /// clamps it to the nearer endpoint when param is outside 0..1. Example: chord from (lon 0,
        /// lat 0) to (lon 2, lat 0) and point (1, 1) give dot 2, len_sq 4 and param 0.5, so the
        /// foot is (1, 0) and the result is 1.
        /// </summary>
        private static double PerpendicularDistance(LatLon point1, LatLon point2, LatLon point)
        {
            double A = point.Lon - point1.Lon;
            double B = point.Lat - point1.Lat;
            double C = point2.Lon - point1.Lon;
            double D = point2.Lat - point1.Lat;

            double dot = A * C + B * D;
            double len_sq = C * C + D * D;
            double param = dot / len_sq;

            double xx, yy;
            if (param < 0d)
            {
                xx = point1.Lon;
                yy = point1.Lat;
            }
            else if (param > 1d)
            {
                xx = point2.Lon;
                yy = point2.Lat;
            }
            else
            {
                xx = point1.Lon + param * C;
                yy = point1.Lat + param * D;
            }

            // dx holds the latitude difference and dy the longitude difference; the sum of squares
            // is the same either way.
            double dx = point.Lat - yy;
            double dy = point.Lon - xx;

            return (dx * dx + dy * dy); //pow2
        }
    }
}
