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
		public ReportProgressDelegate ReportProgress { get { return _control.ReportProgress; } set { _control.ReportProgress = value; } }

		readonly Brinorel.MapEngine.MapControl _control;

		/// <summary>
		/// Creates the map engine's control over the app's settings and data and shows its view.
		/// </summary>
		public MapControlView()
		{
			_control = new Brinorel.MapEngine.MapControl(App.Settings, App.AllMyData);
			MapControl = _control;
			Content = _control.UIControl;
		}
	}
}
