/*
 * Keeps the GPS position in a JPEG photo's EXIF data in step with a point mark whose Source names
 * a local .jpg or .jpeg file. NeedSave reads the file, finds the Exif APP1 segment, follows the
 * GPS pointer in IFD0 and compares latitude and longitude with the mark. TrySaveCoordinate builds
 * new GPS entries and writes the whole file back. It overwrites the old GPS values in place when
 * every new tag already exists with the same type and count. Otherwise it appends a new GPS IFD,
 * and if needed a new IFD0, to the TIFF data, then replaces or inserts the APP1 segment. The
 * nested Tiff class holds the TIFF bytes as a growable list in the byte order named by its header.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LanraVia.Db;

namespace LanraVia.Exif
{
    /// <summary>
    /// Keeps the GPS position in the EXIF data of a photo in step with its mark: a point mark whose
    /// Source is a local JPEG file.
    /// </summary>
    public static class ExifFile
    {
        /// <summary>
        /// Tag in IFD0 whose value is the offset of the GPS IFD.
        /// </summary>
        const ushort TagGpsIfd = 0x8825;
        /// <summary>
        /// Seconds are written as a rational over 10000, so a position resolves to 1/10000 arc
        /// second; 12.5 seconds becomes 125000/10000.
        /// </summary>
        const int SecondsDenominator = 10000;

        /// <summary>True if the mark is a photo whose file holds no or another position than the mark.</summary>
        public static bool NeedSave(IMark mark)
        {
            var file = PhotoFile(mark);
            if (file == null) return false;
            try
            {
                // The cast holds because PhotoFile returns a path only for marks that are
                // IMarkPoint.
                var point = (IMarkPoint)mark;
                var pos = ReadPosition(File.ReadAllBytes(file));
                // The tolerance of 1e-6 degrees is 0.0036 arc seconds, well above the 0.0001
                // second write resolution, so a position just saved reads back as equal.
                return pos == null || Math.Abs(pos.Value.lat - point.Lat) > 1e-6 || Math.Abs(pos.Value.lon - point.Lon) > 1e-6;
            }
            catch (Exception)
            {
                // Unreadable or malformed files report false, so they are not offered for saving.
                return false;
            }
        }

        /// <summary>Writes the mark's position (and altitude if not 0) into the photo; false if that fails.</summary>
        public static bool TrySaveCoordinate(IMark mark)
        {
            var file = PhotoFile(mark);
            if (file == null) return false;
            try
            {
                var point = (IMarkPoint)mark;
                // Altitude is added only when it is not 0 (see GpsEntries); the file is replaced
                // by the rebuilt byte array in one write.
                var jpeg = WritePosition(File.ReadAllBytes(file), point.Lat, point.Lon, point.Alt);
                File.WriteAllBytes(file, jpeg);
                return true;
            }
            catch (Exception ex)
            {
                // The error goes to HelperX without a stack trace, with the path in the title, and
                // the caller gets false instead of an exception.
                HelperX.CreateExeptionMessage(ex, false, "EXIF: " + file);
                return false;
            }
        }

        static string PhotoFile(IMark mark)
        {
            if (!(mark is IMarkPoint) || string.IsNullOrEmpty(mark.Source)) return null;
            if (!Files.Filetypes.MatchExtension(mark.Source, "jpg", "jpeg")) return null;
            // Source is a stored path that is mapped to a real path; null if that file does not
            // exist.
            var file = Files.Rootfolder.ToRealPath(mark.Source);
            return File.Exists(file) ? file : null;
        }

        #region JPEG segments

        /// <summary>Position of the Exif APP1 segment and of its TIFF data; -1 if there is none.</summary>
        static (int segment, int tiff, int tifflength) FindExif(byte[] jpeg)
        {
            // The SOI marker FF D8 must open the file; the exception is caught by both public
            // callers.
            if (jpeg.Length < 4 || jpeg[0] != 0xFF || jpeg[1] != 0xD8) throw new InvalidDataException("no JPEG file");
            int pos = 2;
            // Each segment is FF, a marker byte and a big-endian length that counts its own two
            // bytes but not the marker.
            while (pos + 4 <= jpeg.Length && jpeg[pos] == 0xFF)
            {
                var marker = jpeg[pos + 1];
                // Data after SOS is not split into length-framed segments, so the walk stops
                // there.
                if (marker == 0xDA || marker == 0xD9) break; // image data / end
                var length = (jpeg[pos + 2] << 8) | jpeg[pos + 3];
                // APP1 with the header "Exif" and two zero bytes; 16 covers the length field, that
                // 6-byte header and the 8-byte TIFF header. A length of 256 gives TIFF data at pos
                // + 10 of 248 bytes.
                if (marker == 0xE1 && length >= 16 && jpeg[pos + 4] == 'E' && jpeg[pos + 5] == 'x' && jpeg[pos + 6] == 'i' && jpeg[pos + 7] == 'f' && jpeg[pos + 8] == 0 && jpeg[pos + 9] == 0)
                    return (pos, pos + 10, length - 8);
                pos += 2 + length;
            }
            // All three values are -1, -1 and 0 when no Exif segment comes before the image data.
            return (-1, -1, 0);
        }

        static (double lat, double lon)? ReadPosition(byte[] jpeg)
        {
            var (_, tiffstart, tifflength) = FindExif(jpeg);
            if (tiffstart < 0) return null;
            // Only the TIFF bytes are copied, so offsets in the IFDs count from the TIFF header.
            var tiff = new Tiff(jpeg.Skip(tiffstart).Take(tifflength).ToArray());
            var gps = tiff.ReadIfd(tiff.Ifd0Offset).FirstOrDefault(e => e.Tag == TagGpsIfd);
            if (gps == null) return null;
            var entries = tiff.ReadIfd(tiff.Value32(gps));
            // The reference tag holds one ASCII letter; the value must be three rationals
            // (degrees, minutes, seconds) of 8 bytes each, stored at the offset the entry holds.
            // 48/1, 30/1, 360000/10000 gives 48 + 0.5 + 0.01 = 48.51.
            double? angle(ushort reftag, ushort tag)
            {
                var r = entries.FirstOrDefault(e => e.Tag == reftag);
                var v = entries.FirstOrDefault(e => e.Tag == tag && e.Type == Tiff.Rational && e.Count == 3);
                if (r == null || v == null) return null;
                var off = (int)tiff.Value32(v);
                var a = tiff.ReadRational(off) + tiff.ReadRational(off + 8) / 60 + tiff.ReadRational(off + 16) / 3600;
                return (r.Raw[0] == 'S' || r.Raw[0] == 'W') ? -a : a;
            }
            // GPS tags 1 and 2 are latitude reference and value, 3 and 4 the same for longitude.
            var lat = angle(1, 2);
            var lon = angle(3, 4);
            return lat != null && lon != null ? (lat.Value, lon.Value) : ((double, double)?)null;
        }

        static byte[] WritePosition(byte[] jpeg, double lat, double lon, double alt)
        {
            var (segment, tiffstart, tifflength) = FindExif(jpeg);
            Tiff tiff;
            // This empty TIFF then takes the path for a missing GPS pointer, so IFD0 is appended
            // holding only that pointer.
            if (tiffstart < 0)
            {
                // II, 42, IFD0 at 8 holding no entries, no next IFD
                tiff = new Tiff(new byte[] { 0x49, 0x49, 42, 0, 8, 0, 0, 0, 0, 0, 0, 0, 0, 0 });
            }
            else
            {
                tiff = new Tiff(jpeg.Skip(tiffstart).Take(tifflength).ToArray());
            }

            // Entries are built from this tiff because the rational bytes must follow its byte
            // order.
            var newentries = GpsEntries(tiff, lat, lon, alt, out var data);
            var ifd0 = tiff.ReadIfd(tiff.Ifd0Offset);
            var gpspointer = ifd0.FirstOrDefault(e => e.Tag == TagGpsIfd);
            // Without a GPS IFD the list is empty, so the merge below keeps only the new entries.
            var oldgps = gpspointer != null ? tiff.ReadIfd(tiff.Value32(gpspointer)) : new List<Tiff.Entry>();

            if (gpspointer != null && PatchInPlace(tiff, oldgps, newentries, data))
            {
                // all values overwritten where they were
            }
            else
            {
                // A new GPS IFD at the end keeps the old entries of other tags; their data stays where it is.
                var entries = oldgps.Where(o => !newentries.Any(n => n.Tag == o.Tag)).Concat(newentries).OrderBy(e => e.Tag).ToList();
                // The merged entries are sorted by tag, as TIFF IFDs require; the old GPS IFD
                // bytes stay in the data with nothing pointing to them.
                var gpsoffset = tiff.AppendIfd(entries, data, 0);
                if (gpspointer != null)
                {
                    // Writes the new offset into the existing pointer entry, at its Position + 8
                    // inside IFD0.
                    tiff.SetValue32(gpspointer, gpsoffset);
                }
                else
                {
                    // IFD0 grows by one entry, so it moves to the end too; the offsets in it stay valid.
                    var next = tiff.NextIfd(tiff.Ifd0Offset);
                    // A single LONG fits its value inline, so the pointer holds the offset itself.
                    var pointer = new Tiff.Entry { Tag = TagGpsIfd, Type = Tiff.Long, Count = 1, Raw = tiff.Bytes32(gpsoffset) };
                    var newifd0 = ifd0.Concat(new[] { pointer }).OrderBy(e => e.Tag).ToList();
                    // The new IFD0 keeps the old next-IFD link, and the header's IFD0 offset is
                    // moved to it.
                    tiff.Ifd0Offset = tiff.AppendIfd(newifd0, new List<byte>(), next);
                }
            }

            // Two zero bytes hold the length until the TIFF data is known.
            var app1 = new List<byte> { 0xFF, 0xE1, 0, 0, (byte)'E', (byte)'x', (byte)'i', (byte)'f', 0, 0 };
            app1.AddRange(tiff.Data);
            // The length counts everything after the marker; 200 bytes of TIFF give 210 bytes and
            // a length of 208.
            var length = app1.Count - 2;
            // The length field is 16 bits; the exception reaches TrySaveCoordinate, which returns
            // false.
            if (length > 0xFFFF) throw new InvalidDataException("EXIF data too large");
            // JPEG lengths are big-endian whatever the TIFF byte order is.
            app1[2] = (byte)(length >> 8);
            app1[3] = (byte)length;

            var result = new List<byte>(jpeg.Length + app1.Count);
            if (segment >= 0)
            {
                // The old segment spans its 2 marker bytes plus its length field value; everything
                // after it is copied unchanged.
                var oldlength = 2 + ((jpeg[segment + 2] << 8) | jpeg[segment + 3]);
                result.AddRange(jpeg.Take(segment));
                result.AddRange(app1);
                result.AddRange(jpeg.Skip(segment + oldlength));
            }
            else
            {
                // after SOI, and after a JFIF APP0 segment if there is one
                int insert = 2;
                // With a JFIF APP0 of length 16 at offset 2, the segment ends and APP1 goes in at
                // 20.
                if (jpeg.Length > 6 && jpeg[2] == 0xFF && jpeg[3] == 0xE0)
                    insert = 4 + ((jpeg[4] << 8) | jpeg[5]);
                result.AddRange(jpeg.Take(insert));
                result.AddRange(app1);
                result.AddRange(jpeg.Skip(insert));
            }
            return result.ToArray();
        }

        /// <summary>
        /// The GPS entries for the position; values longer than 4 bytes go to data and their entries
        /// hold the index in data until they are placed.
        /// </summary>
        static List<Tiff.Entry> GpsEntries(Tiff tiff, double lat, double lon, double alt, out List<byte> data)
        {
            // Value bytes too long for an entry collect here; AppendIfd turns each DataIndex into
            // an offset, while PatchInPlace copies the bytes to the old offset.
            var d = new List<byte>();
            // One letter plus its NUL is count 2 and fits inline.
            Tiff.Entry ascii(ushort tag, char c) => new Tiff.Entry { Tag = tag, Type = Tiff.Ascii, Count = 2, Raw = new byte[] { (byte)c, 0, 0, 0 } };
            Tiff.Entry rationals(ushort tag, params (uint num, uint den)[] values)
            {
                // DataIndex is taken before the value bytes are added, so it points to this
                // entry's first numerator.
                var e = new Tiff.Entry { Tag = tag, Type = Tiff.Rational, Count = (uint)values.Length, DataIndex = d.Count };
                foreach (var (num, den) in values) { d.AddRange(tiff.Bytes32(num)); d.AddRange(tiff.Bytes32(den)); }
                return e;
            }
            (uint, uint)[] dms(double angle)
            {
                // The angle is counted in 1/10000 seconds before splitting, so rounding cannot
                // yield 60 seconds. 48.51 gives 1746360000: 48 degrees, 30 minutes, 360000/10000
                // seconds.
                var total = (long)Math.Round(Math.Abs(angle) * 3600 * SecondsDenominator);
                var deg = total / (3600L * SecondsDenominator);
                var min = total % (3600L * SecondsDenominator) / (60L * SecondsDenominator);
                var sec = total % (60L * SecondsDenominator);
                return new[] { ((uint)deg, 1u), ((uint)min, 1u), ((uint)sec, (uint)SecondsDenominator) };
            }

            var entries = new List<Tiff.Entry>
            {
                new Tiff.Entry { Tag = 0, Type = Tiff.Byte, Count = 4, Raw = new byte[] { 2, 3, 0, 0 } },
                ascii(1, lat < 0 ? 'S' : 'N'),
                rationals(2, dms(lat)),
                ascii(3, lon < 0 ? 'W' : 'E'),
                rationals(4, dms(lon)),
            };
            // With alt 0 no altitude tags are written, and an altitude already in the file stays
            // as it was in both the patch and the merged IFD.
            if (alt != 0)
            {
                // Reference 0 is above sea level, 1 below.
                entries.Add(new Tiff.Entry { Tag = 5, Type = Tiff.Byte, Count = 1, Raw = new byte[] { (byte)(alt < 0 ? 1 : 0), 0, 0, 0 } });
                // Altitude in centimetres: 123.456 m is written as 12346/100.
                entries.Add(rationals(6, ((uint)Math.Round(Math.Abs(alt) * 100), 100u)));
            }
            data = d;
            return entries;
        }

        /// <summary>Overwrites the values of an existing GPS IFD if it has all the new tags in the same form.</summary>
        static bool PatchInPlace(Tiff tiff, List<Tiff.Entry> oldgps, List<Tiff.Entry> newentries, List<byte> data)
        {
            var pairs = newentries.Select(n => (n, o: oldgps.FirstOrDefault(o => o.Tag == n.Tag))).ToList();
            // The check runs before any write, so on false the data is unchanged for the append
            // path.
            if (pairs.Any(p => p.o == null || p.o.Type != p.n.Type || p.o.Count != p.n.Count)) return false;
            foreach (var (n, o) in pairs)
            {
                // Out-of-line values are rationals of 8 bytes each, written to the offset the old
                // entry holds; inline values go over the 4 value bytes after tag, type and count.
                if (n.DataIndex >= 0)
                    tiff.Write(tiff.Value32(o), data.Skip(n.DataIndex).Take((int)n.Count * 8));
                else
                    tiff.Write(o.Position + 8, n.Raw);
            }
            return true;
        }

        #endregion

        /// <summary>
        /// TIFF data of an Exif segment in its byte order.
        /// </summary>
        class Tiff
        {
            /// <summary>
            /// TIFF field type codes used here.
            /// </summary>
            public const ushort Byte = 1, Ascii = 2, Long = 4, Rational = 5;

            public class Entry
            {
                public ushort Tag;
                public ushort Type;
                public uint Count;
                /// <summary>The 4 value/offset bytes as stored.</summary>
                public byte[] Raw;
                /// <summary>Where the entry is in the data; -1 for new entries.</summary>
                public int Position = -1;
                /// <summary>New entries: index of their value in the appended data; -1 if inline.</summary>
                public int DataIndex = -1;
            }

            /// <summary>
            /// A list, so IFDs can be appended at the end.
            /// </summary>
            readonly List<byte> _data;
            readonly bool _little;

            public Tiff(byte[] data)
            {
                _data = data.ToList();
                if (data.Length < 8) throw new InvalidDataException("EXIF data too short");
                // "II" means little-endian; anything else is read as big-endian.
                _little = data[0] == 0x49;
            }

            public List<byte> Data => _data;

            public uint Ifd0Offset
            {
                // Header bytes 4 to 7 hold the offset of IFD0.
                get => Read32(4);
                set => Write(4, Bytes32(value));
            }

            public ushort Read16(int pos) => _little ? (ushort)(_data[pos] | _data[pos + 1] << 8) : (ushort)(_data[pos] << 8 | _data[pos + 1]);

            public uint Read32(int pos) => _little
                ? (uint)(_data[pos] | _data[pos + 1] << 8 | _data[pos + 2] << 16 | _data[pos + 3] << 24)
                : (uint)(_data[pos] << 24 | _data[pos + 1] << 16 | _data[pos + 2] << 8 | _data[pos + 3]);

            public byte[] Bytes16(ushort v) => _little ? new[] { (byte)v, (byte)(v >> 8) } : new[] { (byte)(v >> 8), (byte)v };

            public byte[] Bytes32(uint v) => _little
                ? new[] { (byte)v, (byte)(v >> 8), (byte)(v >> 16), (byte)(v >> 24) }
                : new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };

            public void Write(long pos, IEnumerable<byte> bytes)
            {
                foreach (var b in bytes) _data[(int)pos++] = b;
            }

            public double ReadRational(int pos)
            {
                var den = Read32(pos + 4);
                // A zero denominator is read as 0 instead of dividing.
                return den == 0 ? 0 : (double)Read32(pos) / den;
            }

            /// <summary>
            /// Decodes the entry's own raw bytes, so it also works for entries not yet in the data.
            /// </summary>
            public uint Value32(Entry e) => _little
                ? (uint)(e.Raw[0] | e.Raw[1] << 8 | e.Raw[2] << 16 | e.Raw[3] << 24)
                : (uint)(e.Raw[0] << 24 | e.Raw[1] << 16 | e.Raw[2] << 8 | e.Raw[3]);

            public void SetValue32(Entry e, uint value)
            {
                e.Raw = Bytes32(value);
                // Position must come from ReadIfd or AppendIfd; the value sits 8 bytes into the
                // 12-byte entry.
                Write(e.Position + 8, e.Raw);
            }

            public List<Entry> ReadIfd(uint offset)
            {
                var list = new List<Entry>();
                // An IFD is a 2-byte count, 12-byte entries and a 4-byte offset of the next IFD.
                int count = Read16((int)offset);
                for (int i = 0; i < count; i++)
                {
                    int p = (int)offset + 2 + 12 * i;
                    list.Add(new Entry { Tag = Read16(p), Type = Read16(p + 2), Count = Read32(p + 4), Raw = _data.GetRange(p + 8, 4).ToArray(), Position = p });
                }
                return list;
            }

            public uint NextIfd(uint offset) => Read32((int)offset + 2 + 12 * Read16((int)offset));

            /// <summary>Appends an IFD with its data (word aligned) and returns its offset.</summary>
            public uint AppendIfd(List<Entry> entries, List<byte> data, uint next)
            {
                // TIFF offsets are word aligned, so one pad byte is added after an odd length.
                if (_data.Count % 2 == 1) _data.Add(0);
                var offset = (uint)_data.Count;
                // The data follows the entry table and the next link: 5 entries at 100 put it at
                // 100 + 2 + 60 + 4 = 166.
                var dataoffset = offset + 2 + 12 * (uint)entries.Count + 4;
                _data.AddRange(Bytes16((ushort)entries.Count));
                foreach (var e in entries)
                {
                    // Entries read from an old IFD keep DataIndex -1, so their raw offsets are
                    // copied as they are.
                    if (e.DataIndex >= 0) e.Raw = Bytes32(dataoffset + (uint)e.DataIndex);
                    e.Position = _data.Count;
                    _data.AddRange(Bytes16(e.Tag));
                    _data.AddRange(Bytes16(e.Type));
                    _data.AddRange(Bytes32(e.Count));
                    _data.AddRange(e.Raw);
                }
                _data.AddRange(Bytes32(next));
                _data.AddRange(data);
                return offset;
            }
        }
    }
}
