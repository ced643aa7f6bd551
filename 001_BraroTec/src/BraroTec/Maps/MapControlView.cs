using LanraVia.Geo;
using Xamarin.Forms;
using LanraVia;
using LanraVia.Maps;
using BraroTec;
using LanraVia.Localization;

namespace BraroTec.Maps
{
	/// <summary>
	/// Host view holding the map control and its progress callback.
	/// </summary>
	public class MapControlView : ContentView
	{
		public IMapControl MapControl { get; set; }
		public ReportProgressDelegate ReportProgress { get; set; }
	}
}
