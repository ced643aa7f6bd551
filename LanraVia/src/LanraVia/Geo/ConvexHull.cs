/*
 * Computes the convex hull of integer screen points with the monotone chain method. The input list
 * is sorted in place by X and then Y. A lower chain and then an upper chain are built in one
 * buffer, using the cross product to drop points that do not turn left. The result lists the hull
 * counterclockwise in standard axes, without repeating the start point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;

namespace LanraVia.Geo
{
    class ConvexHull
    {
        /// <summary>
        /// Positive when O→A→B turns counterclockwise (standard axes), zero when collinear; for
        /// O=(0,0), A=(1,0), B=(1,1) it gives 1*1-0*1=1.
        /// </summary>
        public static double cross(Point O, Point A, Point B)
        {//Cross product and z-component
            return (A.X - O.X) * (B.Y - O.Y) - (A.Y - O.Y) * (B.X - O.X);
        }

        /// <summary>
        /// https://www.algorithms-and-technologies.com/convex_hull/csharp
        /// </summary>
        /// <param name="points"></param>
        /// <returns></returns>
        public static List<Point> GetConvexHull(List<Point> points)
        {
            if (points == null)
                return null;

            if (points.Count() <= 1)
                return points;

            int n = points.Count(), k = 0;
            // Capacity 2n is enough because the lower and upper chains together push at most 2n
            // points; k is the live length.
            List<Point> H = new List<Point>(new Point[2 * n]);

            points.Sort((a, b) =>
                 a.X == b.X ? a.Y.CompareTo(b.Y) : a.X.CompareTo(b.X));

            // Build lower hull
            for (int i = 0; i < n; ++i)
            {
                while (k >= 2 && cross(H[k - 2], H[k - 1], points[i]) <= 0) k--;
                H[k++] = points[i];
            }

            // Build upper hull
            for (int i = n - 2, t = k + 1; i >= 0; i--)
            {
                while (k >= t && cross(H[k - 2], H[k - 1], points[i]) <= 0) k--;
                H[k++] = points[i];
            }

            // The upper chain ends back at the first sorted point, so the last entry duplicates
            // the first and is dropped.
            var result = H.Take(k - 1).ToList();

            return result;
        }


    }
}
