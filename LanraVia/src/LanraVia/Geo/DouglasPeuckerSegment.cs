using System;
using System.Collections.Generic;
using LanraVia.Db;
namespace LanraVia.Geo
{
    // Source: http://www.codeproject.com/cs/media/Polyline_Simplification.asp
    public class DouglasPeuckerSegment
    {   // indices instead of marking

        /// <summary>
        /// Douglas-Peucker simplification. Fewer than 5 points, or fewer than 5 after trailing
        /// duplicates are removed, returns the input unchanged.
        /// </summary>
        public static Segment Reduce(Segment points, double tolerance, out double milliseconds)
        {
            int MinNumPoints = 5;
            milliseconds = 0;
            if (points == null || points.Count < MinNumPoints)
                return points;

            DateTime start = DateTime.Now;

            int firstPoint = 0;
            int lastPoint = points.Count - 1;

            //Indexes of the points we are going to keep
            List<int> pointIndexsToKeep = new List<int>();

            //The first and the last point cannot be the same
            while (lastPoint > firstPoint && points[firstPoint].Coordinate.Equals(points[lastPoint].Coordinate))
            {
                // Trailing points equal to the first are kept, so a closed track stays closed; the
                // index list can hold duplicates.
                pointIndexsToKeep.Add(lastPoint); // careful, can contain double values
                lastPoint--;
            }
            if (lastPoint - firstPoint < MinNumPoints)
                return points;

            //Add the first and last index to the keepers
            pointIndexsToKeep.Add(lastPoint);
            pointIndexsToKeep.Add(firstPoint);

            //The first and the last point in the original array are static
            //Future redundant points are removed from the list
            double tolearance_pow2 = tolerance * tolerance;
            // Tolerance is squared because PerpendicularDistance returns squared distances, which
            // avoids a square root.
            DoReduce(points, firstPoint, lastPoint, tolearance_pow2, ref pointIndexsToKeep);

            Segment s = new Segment();
            // Indices are added in recursion order, so sorting restores the original point order.
            pointIndexsToKeep.Sort();

            foreach (int i in pointIndexsToKeep)
                s.Add(points[i]);

            milliseconds = (DateTime.Now - start).TotalMilliseconds;
            return s;
        }

        private static void DoReduce(Segment points, int firstPoint, int lastPoint, double tolearance_pow2, ref List<int> pointIndexsToKeep)
        {
            //Find the point with the maximum distance from line between the start and end
            double maxDistanceSqr = 0.0;
            int indexFarthest = 0;

            for (int index = firstPoint; index < lastPoint; index++)
            {
                double DistanceSqr = PerpendicularDistance(points[firstPoint], points[lastPoint], points[index]);
                if (DistanceSqr > maxDistanceSqr)
                {
                    maxDistanceSqr = DistanceSqr;
                    indexFarthest = index;
                }
            }

            // indexFarthest stays 0 when no point lies farther than 0 from the line, which ends
            // the recursion.
            if (maxDistanceSqr > tolearance_pow2 && indexFarthest != 0)
            {
                //Add the largest point that exceeds the tolerance
                pointIndexsToKeep.Add(indexFarthest);

                // Both halves share indexFarthest as an endpoint, and it was already added once.
                DoReduce(points, firstPoint, indexFarthest, tolearance_pow2, ref pointIndexsToKeep);
                DoReduce(points, indexFarthest, lastPoint, tolearance_pow2, ref pointIndexsToKeep);
            }
        }

        /// <summary>
        /// Squared distance, in degree units, from point to the segment point1-point2, clamped to
        /// the segment ends.
        /// </summary>
        private static double PerpendicularDistance(IMarkPoint point1, IMarkPoint point2,
            IMarkPoint point)
        {   // sqr

            //Area = |(1/2)(x1y2 + x2y3 + x3y1 - x2y1 - x3y2 - x1y3)|   *Area of triangle
            //Base = v((x1-x2)²+(x1-x2)²)                               *Base of Triangle*
            //Area = .5*Base*H                                          *Solve for height
            //Height = Area/.5/Base

            double det_X = point.Lon - point1.Lon;
            double det_Y = point.Lat - point1.Lat;
            double Line_det_X = point2.Lon - point1.Lon;
            double Line_det_Y = point2.Lat - point1.Lat;

            double t = det_X * Line_det_X + det_Y * Line_det_Y;//this dot vector
            double e = Line_det_X * Line_det_X + Line_det_Y * Line_det_Y;
            // If both ends coincide the result is 0, so a segment whose ends are equal is never
            // split.
            if (e == 0)
                return 0;
            double r = t / e;

            double bp_X, bp_Y;
            if (r < 0.0)
            {
                bp_X = point1.Lon;
                bp_Y = point1.Lat;
            }
            else if (r > 1.0)
            {
                bp_X = point2.Lon;
                bp_Y = point2.Lat;
            }
            else
            {
                bp_X = point1.Lon + r * Line_det_X;
                bp_Y = point1.Lat + r * Line_det_Y;
            }

            // Latitude and longitude are swapped between the two names here, but the sum of
            // squares is the same.
            double simple_X = point.Lat - bp_Y;
            double simple_Y = point.Lon - bp_X;
            double dist = simple_X * simple_X + simple_Y * simple_Y;
            
            return dist;
        }
    }
}
