/*
 * Reads tiles from, or writes tiles into, a zip archive that holds a map description file and
 * images laid out as root/zoom/x/y. The reading constructor opens the zip and scans it for
 * webtileinfo.xml and the first image, which gives a path template. It then checks the key against
 * the map's stored checksum, and GetTile formats that template and decrypts the entry. The writing
 * constructor stores the serialized map first, and AddTile then appends each image, scrambled when
 * a key was given. A failing constructor disposes what it opened, then rethrows.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using System.Threading.Tasks;
using LanraVia.Db;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;

namespace LanraVia.Tiles
{
	public class QmzManager : ITileLoader, IDisposable
	{
		//writing
		private ZipOutputStream _writeZip = null;

		private string _tilesRoot = null;

		private TileSimpleCrypter _crypter = null;

		//reading
		private ZipFile _zip = null;

		private bool _isOpen = false;
		private TileSimpleCrypter _deCrypter = null;
		private string _tilePath = null;
		private MapItem _map = null;
		private ReportProgressDelegate _reportProgress;

		public MapItem MapInfo => _map;

		public ReportProgressDelegate ReportProgress => _reportProgress;

		public string LastError { get; private set; } = null;

		public string LastTileInfo { get; private set; } = null;

		/// <summary>
		/// Static, so tile reads from every QmzManager instance share one lock, not only reads on
		/// the same zip.
		/// </summary>
		private static object _locker = new object();

		public QmzManager(System.IO.Stream qmzstream, MapItem map, string serial, ReportProgressDelegate reportprogress = null)
		{
			try
			{
				_reportProgress = reportprogress;
				_zip = new ZipFile(qmzstream);
				_isOpen = _zip != null;
				_map = map;
				ReadQmzInfos();
				CheckCrypt(serial);
			}
			catch (Exception ex)
			{
				Dispose();
				throw ex;
			}
		}

		public void Dispose()
		{
			// Handles both modes: closes the writer or reader, whichever exists, and marks the
			// archive closed so GetTile returns null.
			if (_writeZip != null)
				_writeZip.Dispose();
			_writeZip = null;

			_zip?.Close();
			_zip = null;
			_isOpen = false;
		}

		private void CheckCrypt(string serial)
		{
			if (_map.Crypted_1)
			{
				if (string.IsNullOrEmpty(serial))
					serial = "";

				// A module id of eight or more characters replaces whatever serial the caller
				// passed as the key.
				if (_map.ModuleId?.Length >= 8)
					serial = _map.GetModuleId();

				//init decrypter
				_deCrypter = new TileSimpleCrypter(serial, 1);

				var calcedparams = TileSimpleCrypter.CheckSum(serial);
				var existingparams = _map.Params;

				// A key whose checksum differs from the map's Params raises
				// QmzKeyNoMatchException; the constructor then disposes and rethrows.
				if (calcedparams != existingparams)
				{
					throw new QmzKeyNoMatchException();
				}
			}
		}

		private void ReadQmzInfos()
		{
			try
			{
				if (_isOpen)
				{
					int cnt = 0;

					// Each flag stays true while its item is still wanted: the description is
					// searched only when no map was passed in, and the loop stops once neither is
					// wanted.
					bool foundtile = _tilePath == null;
					bool foundx = _map == null;

					foreach (ZipEntry zipEntry in _zip)
					{
						cnt++;
						if (zipEntry.IsFile)
						{
							string relpath = zipEntry.Name.ToLower();

							if (foundx && relpath.EndsWith("webtileinfo.xml"))
							{
								using (Stream s = _zip.GetInputStream(zipEntry))
								using (var reader = System.Xml.XmlReader.Create(s, new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null }))
								{
									XmlSerializer ser = new XmlSerializer(typeof(MapItem));
									_map = (MapItem)ser.Deserialize(reader);
								}

								//rounding to emphasize cache hits
								if (_map.AreaEast != 0)
									_map.AreaEast = Math.Round(_map.AreaEast, 5);
								if (_map.AreaWest != 0)
									_map.AreaWest = Math.Round(_map.AreaWest, 5);
								if (_map.AreaNorth != 0)
									_map.AreaNorth = Math.Round(_map.AreaNorth, 5);
								if (_map.AreaSouth != 0)
									_map.AreaSouth = Math.Round(_map.AreaSouth, 5);

								foundx = false;
							}
							else if (foundtile)
							{
								string ext = null;
								if (relpath.EndsWith(".png"))
									ext = ".png";
								else if (relpath.EndsWith(".jpg"))
									ext = ".jpg";

								if (ext != null)
								{
									// The first image's name up to its first '/' becomes the root,
									// e.g. "Alps/12/2150/1440.png" yields "Alps/{0}/{1}/{2}.png",
									// filled with zoom, x, y.
									int indpos = zipEntry.Name.IndexOf("/");
									var start = zipEntry.Name.Substring(0, indpos);
									_tilePath = start + "/{0}/{1}/{2}" + ext;

									foundtile = false;
								}
							}

							if (!foundtile && !foundx)
								break;
						}
					}
				}
			}
			catch (Exception ex)
			{
				// A zip error whose message mentions "decryption not supported" is reported as a
				// key mismatch, after the archive is closed.
				if (ex.Message.Contains("decryption not supported"))
				{
					Dispose();
					throw new QmzKeyNoMatchException();
				}
				throw ex;
			}
		}

		public async Task<byte[]> GetTile(int x, int y, int zoom, CancellationToken cancellationtoken, bool fillcachemode = false)
		{
			try
			{
				// Only the zoom range is checked; an out-of-range zoom, a missing entry or an
				// empty entry all return null.
				if (_isOpen && IsInside(x, y, zoom))
				{
					byte[] bytes = null;

					lock (_locker)
					{
						var path = string.Format(_tilePath, zoom, x, y);
						LastTileInfo = string.Format("x{0} y{1} z{2}", x, y, zoom);

						var entry = _zip.GetEntry(path);
						if (entry != null)
						{
							if (entry.Size > 0)
							{
								using (var entryStream = _zip.GetInputStream(entry))
								{
									bytes = new byte[entry.Size];
									// Read until the buffer is full, since a single Read call may
									// return fewer bytes than Size.
									StreamUtils.ReadFully(entryStream, bytes);
								}

								if (_deCrypter != null)
								{
									// RestoreImage is applied to the buffer that is then returned;
									// its return value is not used.
									_deCrypter.RestoreImage(bytes);
								}
							}
						}
					}
					return bytes;
				}
			}
			catch (Exception ex)
			{
				if (ex.Message.Contains("decryption not supported"))
				{
					Dispose();
					throw new QmzKeyNoMatchException();
				}
				throw ex;
			}
			return null;
		}

		private bool IsInside(int x, int y, int zoom)
		{
			if (zoom < _map.MinZoomLevel || zoom > _map.MaxZoomLevel)
				return false;

			return true;
		}

		public QmzManager(Stream qmzstream, string qmzkey, MapItem mapitem, ReportProgressDelegate reportprogress)
		{
			try
			{
				// A null or empty key makes AddTile write tiles unscrambled.
				_crypter = !string.IsNullOrEmpty(qmzkey) ? new TileSimpleCrypter(qmzkey, 1) : null;

				_reportProgress = reportprogress;
				_writeZip = new ZipOutputStream(qmzstream);
				// Compression level 6 on SharpZipLib's 0–9 scale.
				_writeZip.SetLevel(6);
				_tilesRoot = mapitem.Name;

				var s = mapitem.SerialiseXmlString(out Exception exo);
				byte[] buffer = s.ToByteArray();
				// The description is the archive's first entry, placed under the map name as root
				// folder.
				var zname = string.Format("{0}\\{1}", _tilesRoot, "webtileinfo.xml");
				AddEntry(buffer, zname);
			}
			catch (Exception ex)
			{
				Dispose();
				throw ex;
			}
		}

		public void AddTile(byte[] imagebytes, WebTile tile)
		{
			if (tile == null)
				return;

			// Names use backslashes and always .png, e.g. map Alps, tile z12 x2150 y1440 gives
			// Alps\12\2150\1440.png.
			string qmzname = string.Format("{0}\\{1}\\{2}\\{3}.png", _tilesRoot, tile.Z, tile.X, tile.Y);

			_crypter?.ScrambleImage(imagebytes);
			AddEntry(imagebytes, qmzname);
		}

		private void AddEntry(byte[] bytes, string name)
		{
			ZipEntry entry = new ZipEntry(name);
			// Size is set before PutNextEntry, and CloseEntry ends the entry so the next AddEntry
			// can begin a new one.
			entry.Size = bytes.Length;
			entry.DateTime = DateTime.Now;
			_writeZip.PutNextEntry(entry);

			using (MemoryStream ms = new MemoryStream(bytes))
			{
				StreamUtils.Copy(ms, _writeZip, new byte[4096]);
			}

			_writeZip.CloseEntry();
		}

		public byte[] GetTileBlocking(int x, int y, int zoom, System.Threading.CancellationToken cancellationtoken, bool fillcachemode = false)
		{
			throw new NotImplementedException();
		}
	}
}
