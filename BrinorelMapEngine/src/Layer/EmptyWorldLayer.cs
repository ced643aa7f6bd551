using LanraVia.Maps.Projection;

namespace Brinorel.MapEngine.Layer
{
    /// <summary>
    /// The main layer while no map is loaded: a blank world that draws nothing, but gives the
    /// other layers their (web Mercator) projection.
    /// </summary>
    public class EmptyWorldLayer : VectorLayer
    {
        public EmptyWorldLayer()
        {
            LayerExtentsWgs = WebMercator.World;
            _dontFindMe = true;
            InitMercatorCalibration();
        }
    }
}
