/*
 * Converts between segments of track points and the encoded polyline text format, in both
 * directions. EncodeSegment walks the points, turns each latitude and longitude into a delta from
 * the previous point and hands each delta to EncodeCoordinate, which scales it by 1e5, folds the
 * sign into the low bit and writes five-bit chunks as characters. DecodePolyline reverses this: it
 * reads chunks until one lacks the continuation bit, undoes the sign fold and sums the deltas back
 * into absolute positions. The two Test methods send data through both directions.
 */
using System;
using LanraVia.Db;
using System.Linq;
using System.Text;

namespace LanraVia.Geo
{
    public class GooglePoly
    {   // https://developers.google.com/maps/documentation/utilities/polylinealgorithm
        // s. auch http://stackoverflow.com/questions/360968/c-sharp-class-for-google-maps-polyline-encode-decode
        const double MULTIPLIER = 1e5;
        const int FIVE_BIT_MASK = 31;// 2^5-1, 0x1f

        public static void Test()
        {
            // Three points one degree apart, so each delta after the first is -1 in latitude and
            // +1 in longitude.
            Segment s = new Segment
            {
                new Trackpoint()
                {
                    Lat = -22,
                    Lon = 17
                },
                new Trackpoint()
                {
                    Lat = -23,
                    Lon = 18
                },
                new Trackpoint()
                {
                    Lat = -24,
                    Lon = 19
                }

            };
            // Encodes the three points and decodes the text back into a segment.
            Segment e = DecodePolyline(EncodeSegment(s));
        }

        public static void Test(string poly)
        {
            Segment list = GooglePoly.DecodePolyline(poly);
            string poly1 = GooglePoly.EncodeSegment(list);
            // When re-encoding does not give back the input text, the new text is decoded again so
            // both point lists and their counts are at hand.
            if (poly1 != poly)
            {
                Segment e = GooglePoly.DecodePolyline(poly1);

                int nMax = list.Count();
                int nMaxE = e.Count();

                for (int i = 0; i < nMax; i++)
                {
                }

            }
        }

        /// <summary>
        /// Encoded polyline format: each point is a lat/lon delta from the previous point, scaled
        /// by 1e5.
        /// </summary>
        public static string EncodeSegment(Segment seg)
        {
            StringBuilder sb = new StringBuilder();

            // Starting from zero means the first point is written as its absolute position; e.g.
            // latitude -22 is encoded as a delta of -22.
            double last_latPos = 0f, last_lonPos = 0f;

            foreach (IMarkPoint point in seg)
            {
                var dlng = point.Lon - last_lonPos;
                var dlat = point.Lat - last_latPos;

                // Latitude is written before longitude for each point, the same order
                // DecodePolyline reads them in.
                sb.Append(EncodeCoordinate(dlat) + EncodeCoordinate(dlng));

                last_latPos = point.Lat;
                last_lonPos = point.Lon;
            }

            var encodedPolyline = sb.ToString();

            return encodedPolyline;
        }

        private static string EncodeCoordinate(double coordinate)
        {
            StringBuilder encodedCoordinate = new StringBuilder();
            bool hasNextChunk;
            coordinate *= MULTIPLIER;

            // Example: -0.00001 becomes -1, shifted gives -2, and inverted gives 1. The low bit
            // marks a negative value.
            int chunk = (int)Math.Round(coordinate);
            chunk <<= 1;
            if (chunk < 0)
            { // invert
                chunk = ~chunk; // invert chunk
            }

            do
            {
                // Five bits per character, low bits first; 32 marks that more follow and 63 shifts
                // into printable ASCII.
                int nextChunk = chunk >> 5;
                // After the sign fold the chunk is never negative, so shifting right by five each
                // round reaches zero and the loop ends.
                hasNextChunk = nextChunk > 0;

                var maskedChunk = (chunk & FIVE_BIT_MASK);
                if (hasNextChunk)
                {
                    maskedChunk |= 32; // 0x20
                }

                maskedChunk += 63; // 0x3f
                chunk = nextChunk;

                encodedCoordinate.Append((char)maskedChunk);
            } while (hasNextChunk);

            return encodedCoordinate.ToString();
        }


        public static Segment DecodePolyline(string poly)
        {
            Segment points = new Segment();
            // Collapses doubled escaped backslashes before decoding.
            string encodedPolyline = poly.Replace("\\\\\\\\", "\\\\");
            int encodedLength = encodedPolyline.Length;
            int currentIndex = 0;
            double latPos = 0f, lonPos = 0f;

            while (currentIndex < encodedLength)
            {
                int curChar = 0, shift = 0, correctedChunk = 0;

                // Each character carries five bits, placed at offsets 0, 5, 10 and so on, until a
                // character below 32 ends the value.
                while (currentIndex < encodedLength && currentIndex >= 0)
                {
                    int curIndex = encodedPolyline[currentIndex];
                    curChar = curIndex - 63;    // 63 is '?'
                    currentIndex++;

                    shift |= (curChar & FIVE_BIT_MASK) << correctedChunk;
                    correctedChunk += 5;
                    if (curChar < 32)   // no bit 0x20 is set
                        break;
                }

                // A set low bit marks a negative value; e.g. a shift of 1 gives ~0, which is -1,
                // and -0.00001 once scaled back.
                latPos += ((shift & 1) == 1 ? ~(shift >> 1) : (shift >> 1));

                correctedChunk = 0;
                shift = 0;
                // A latitude without a following longitude at the end of the string adds no point.
                if (currentIndex < encodedLength)
                {
                    do
                    {
                        curChar = encodedPolyline[currentIndex] - 63;    // 63 is '?'
                        currentIndex++;
                        shift |= (curChar & FIVE_BIT_MASK) << correctedChunk;
                        correctedChunk += 5;
                        if (curChar < 32)   // no bit 0x2^5 = 32 is set  
                            break;
                    }
                    while (currentIndex < encodedLength && currentIndex >= 0);

                    lonPos += ((shift & 1) == 1 ? ~(shift >> 1) : (shift >> 1));
                    // Positions are summed in whole scaled units and divided by 1e5 only here,
                    // when each point is built.
                    points.Add(new Trackpoint
                    { Lon = lonPos / MULTIPLIER,
                      Lat = latPos / MULTIPLIER });
                }
            }
            return points;
        }
    }
}
