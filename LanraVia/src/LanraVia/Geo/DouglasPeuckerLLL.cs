using System;
using System.Collections.Generic;

namespace LanraVia.Geo
{
    // Source: http://www.codeproject.com/cs/media/Polyline_Simplification.asp
    using LanraVia.Qmv;

    public class DouglasPeuckerLLL
    {   // indices instead of marking

        /// <summary>
        /// Same simplification for LatLon lists, but too few points returns null rather than the
        /// input.
        /// </summary>
        public static List<LatLon> Reduce(List<LatLon> points, double tolerance, out double milliseconds)
        {
            int MinNumPoints = 5;
            milliseconds = 0;
            if (points == null || points.Count < MinNumPoints)
                return null;

            DateTime start = DateTime.Now;

            int firstPoint = 0;
            int lastPoint = points.Count - 1;

            //Indexes of the points we are going to keep
            List<int> pointIndexsToKeep = new List<int>();

            //The first and the last point cannot be the same
            while (lastPoint > firstPoint && points[firstPoint].Equals(points[lastPoint]))
            {
                pointIndexsToKeep.Add(lastPoint); // careful, can contain double values
                lastPoint--;
            }
            if (lastPoint - firstPoint < MinNumPoints)
                return null;

            //Add the first and last index to the keepers
            pointIndexsToKeep.Add(lastPoint);
            pointIndexsToKeep.Add(firstPoint);

            //The first and the last point in the original array are static
            //Future redundant points are removed from the list
            double tolearance_pow2 = tolerance * tolerance;
            DoReduce(points, firstPoint, lastPoint, tolearance_pow2, ref pointIndexsToKeep);

            List<LatLon> reducedList = new List<LatLon>();
            pointIndexsToKeep.Sort();

            foreach (int i in pointIndexsToKeep)
                reducedList.Add(points[i]);

            milliseconds = (DateTime.Now - start).TotalMilliseconds;
            return reducedList;
        }

        private static void DoReduce(List<LatLon> points, int firstPoint, int lastPoint, double tolearance_pow2, ref List<int> pointIndexsToKeep)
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

            if (maxDistanceSqr > tolearance_pow2 && indexFarthest != 0)
            {
                //Add the largest point that exceeds the tolerance
                pointIndexsToKeep.Add(indexFarthest);

                DoReduce(points, firstPoint, indexFarthest, tolearance_pow2, ref pointIndexsToKeep);
                DoReduce(points, indexFarthest, lastPoint, tolearance_pow2, ref pointIndexsToKeep);
            }
        }

        private static double PerpendicularDistance(LatLon point1, LatLon point2,
            LatLon point)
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
            // There is no guard for e == 0: with equal endpoints r becomes NaN or infinite, and
            // the distance follows from that.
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

            double simple_X = point.Lat - bp_Y;
            double simple_Y = point.Lon - bp_X;
            double dist = simple_X * simple_X + simple_Y * simple_Y;

            return dist;
        }
    }
}
