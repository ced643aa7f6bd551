/*
 * Checks two helpers. One turns a mark reference (UID) into text that stores its database path
 * relative to the application data folder, and reads it back. The other writes a waypoint's
 * position into the EXIF data of the JPEG it came from. AppDataRootFolder is static, so the first
 * test saves it and puts it back in a finally block; other tests then see the old root even when
 * an assertion fails.
 */
using System;
using System.IO;
using LanraVia.Db;
using LanraVia.Exif;
using Xunit;

namespace LanraVia.Tests
{
    public class HelpersTests
    {
        [Fact]
        public void MarkReferenceIsStoredRelativeToTheDataFolder()
        {
            var old = PlatformDependant.AppDataRootFolder;
            var root = Path.Combine(Path.GetTempPath(), "qvroot");
            PlatformDependant.AppDataRootFolder = root;
            try
            {
                var db = Path.Combine(root, "Dbs", "tour.qvmdb");
                // The path comes first, followed by '|' and the other fields. Because the database
                // lies under the data root, the root part is dropped, so qvroot/Dbs/tour.qvmdb is
                // written as Dbs/tour.qvmdb|...
                var text = new UID { Path = db, Datatype = EnumsConsts.eDatatypes.Waypoint, IdCat = 2, Id = 3 }.ToStringRelativePath(null);
                Assert.StartsWith(Path.Combine("Dbs", "tour.qvmdb") + "|", text);
                // UID.Create must join the relative path with the current root again and give back
                // the full path that went in.
                Assert.Equal(db, UID.Create(text).Path);

                // a folder that only starts with the same letters is outside the data folder
                var other = root + "2" + Path.DirectorySeparatorChar + "x.qvmdb";
                // The path qvroot2/x.qvmdb must come back whole. A comparison on the string prefix
                // alone would treat it as lying under qvroot and cut it down to 2/x.qvmdb.
                Assert.Equal(other, UID.Create(new UID { Path = other }.ToStringRelativePath(null)).Path);
            }
            finally
            {
                PlatformDependant.AppDataRootFolder = old;
            }
        }

        [Fact]
        public void PhotoWaypointPositionIsWrittenIntoTheJpeg()
        {
            // A new Guid name keeps parallel runs from sharing one photo. The finally block
            // deletes the file.
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".jpg");
            // SOI, a JFIF APP0 segment, EOI: no EXIF yet
            File.WriteAllBytes(file, new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 0, 4, 1, 2, 0xFF, 0xD9 });
            try
            {
                // A source that is not a photo file gives nothing to write into, so NeedSave is
                // false even though a latitude is set.
                Assert.False(ExifFile.NeedSave(new Waypoint { Source = "@google/43", Lat = 1 }));

                var wp = new Waypoint { Source = file, Lat = 50.123456, Lon = -8.654321, Alt = 123.4 };
                // NeedSave compares the waypoint with what the photo holds: true before the write,
                // false once TrySaveCoordinate has stored the same position.
                Assert.True(ExifFile.NeedSave(wp));
                Assert.True(ExifFile.TrySaveCoordinate(wp));
                Assert.False(ExifFile.NeedSave(wp));
                // The length after the first write is kept so the second write can be compared
                // with it.
                var length = new FileInfo(file).Length;
                var bytes = File.ReadAllBytes(file);
                // The file must stay a JPEG. It still starts with the start marker and the
                // original APP0 marker and still ends with the end marker, so the EXIF data went
                // in between.
                Assert.Equal(new byte[] { 0xFF, 0xD8, 0xFF, 0xE0 }, bytes[..4]);
                Assert.Equal(new byte[] { 0xFF, 0xD9 }, bytes[^2..]);

                // the EXIF data now exists, so a moved photo is rewritten in place
                wp.Lat = -33.5;
                wp.Lon = 151.25;
                Assert.True(ExifFile.NeedSave(wp));
                Assert.True(ExifFile.TrySaveCoordinate(wp));
                Assert.False(ExifFile.NeedSave(wp));
                // The second write keeps the length unchanged.
                Assert.Equal(length, new FileInfo(file).Length);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
