using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LanraVia.Geo;

namespace LanraVia.Tiles
{
	/// <summary>
	/// Reads tiles from a folder tree whose layout is described by a format string with {0} for
	/// zoom, {1} for x and {2} for y.
	/// </summary>
	public class LocalWebTileManager : IDisposable, ITileLoader
	{
		private string _url;
		private string _ext;
		private bool _invert;

		public ReportProgressDelegate ReportProgress => null;

		public string LastError { get; private set; } = null;

		public string LastTileInfo { get; private set; } = null;

		public Db.MapItem MapInfo { get; private set; } = null;

		public LocalWebTileManager(Db.MapItem map = null)
		{
			SetMap(map);
		}

		private void SetMap(Db.MapItem map)
		{
			if (map != null)
			{
				MapInfo = map;

				_url = map.Url;

				// "{-2}" in the url marks a y axis that counts from the bottom. It is turned into
				// a plain {2} and y is flipped in GetTile.
				if (_url.Contains("{-2}"))
				{
					_invert = true;
					_url = _url.Replace("{-2}", "{2}");
				}
			}
		}

		/// <summary>
		/// returns a list of all relative filenames found in the folder
		/// </summary>
		/// <param name="foldername"></param>
		/// <returns></returns>
		public List<string> GetAllFiles(string foldername)
		{
			// Depends on _ext, which is set only by Import.
			var files = Directory.GetFiles(foldername, "*." + _ext, SearchOption.AllDirectories);
			// Removes the folder prefix, which leaves a leading separator on each path.
			return files.Select(d => d.Replace(foldername, "")).ToList();
		}

		/// <summary>
		/// look at the disk structure found at the specified folder and determine web-server-mapping
		/// this is usefull, if you have downloaded from from a internet web-server and want to use it offline
		/// structure: [whateverfoldername]/\z/x/\y.ext
		/// z is a zoomlevel (1st folder - the highest folder-id as number = highest zoom)
		/// x and y are columns and rows (tiles)
		/// this tool maps whatever[ext] to {0} and {1} and {2}
		/// </summary>
		/// <param name="foldername"></param>
		/// <param name="yinvert"></param>
		/// <returns></returns>
		public Db.MapItem Import(string foldername, bool yinvert = false)
		{
			try
			{
				_invert = yinvert;

				//determine zoomlevels by subfolder struture
				var zoomsstr = Directory.GetDirectories(foldername, "*").Select(d => Path.GetFileName(d)).Select(z => int.TryParse(z, out int i) ? i : -1).ToList();
				zoomsstr.Sort();

				//determine max zoom-level - highest folder
				var zoom = zoomsstr.LastOrDefault();

				var folder = Path.Combine(foldername, zoom.ToString());

				if (!Directory.Exists(folder))
				{
					throw new Exception("no folder with tiles found in " + folder);
				}

				_ext = "png";

				var files = Directory.GetFiles(folder, "*.png", SearchOption.AllDirectories).Select(d => d.Replace(foldername, "")).ToList();
				// PNG is tried first; jpg is used only when no png file is found at the highest
				// zoom.
				if (files.Count == 0)
				{
					files = Directory.GetFiles(folder, "*.jpg", SearchOption.AllDirectories).Select(d => d.Replace(foldername, "")).ToList();
					_ext = "jpg";
				}

				// Example: folder "C:\maps" with png tiles gives "C:\maps\{0}\{1}\{2}.png".
				var url = (yinvert ? Path.Combine(foldername, "{0}", "{1}", "{-2}.") : Path.Combine(foldername, "{0}", "{1}", "{2}.")) + _ext;

				var area = WebTiles.GetAreaFromFiles(files, yinvert);

				var map = new Db.MapItem()
				{
					Name = Path.GetFileName(foldername),
					Url = url,
					Info = "",
					Flags = (int)Db.MapItem.eFlags.regBinaryFlag,
					MaxZoomLevel = zoom
				};

				map.SetArea(area);
				SetMap(map);

				return map;
			}
			catch (Exception)
			{
				throw;
			}
		}

		#region tileloader interface imp

		public void Dispose()
		{
		}

		public async Task<byte[]> GetTile(int x, int y, int zoom, System.Threading.CancellationToken cancellationtoken, bool fillcachemode = false)
		{
			if (_invert)
			{
				y = WebTile.InvertY(y, zoom);
			}

			// The file path comes from the format string, for example zoom 5, x 10, y 12 gives
			// "...\5\10\12.png".
			var file = string.Format(_url, zoom, x, y);

			if (File.Exists(file))
			{
				return File.ReadAllBytes(file);
			}

			// A missing tile returns null, not an error.
			return null;
		}

		public byte[] GetTileBlocking(int x, int y, int zoom, System.Threading.CancellationToken cancellationtoken, bool fillcachemode = false)
		{
			throw new NotImplementedException();
		}

		#endregion tiles loader interface imp
	}
}
