using Brinorel.MapEngine.Skia;
using LanraVia;
using LanraVia.Db;
using LanraVia.Maps.Projection;
using LanraVia.Tiles;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Brinorel.MapEngine.Layer
{
    /// <summary>
    /// An online tile map: the tiles of the view's zoom level, downloaded from the map's URL by
    /// LanraVia.Tiles.WebTileManager.
    /// </summary>
    public class WebTileLayer : VectorLayer
    {
        /// <summary>Half the width of the Web Mercator world in meters.</summary>
        const double HalfWorld = 20037508.342789244;

        readonly WebTileManager _tiles;

        public WebTileLayer(IMarkEx markex)
        {
            MarkEx = markex;
            DrawOrder = (int)LayerDrawOrder.MainLayer;
            LayerExtentsWgs = WebMercator.World;
            _tiles = new WebTileManager((MapItem)markex.Mark, null, null);
            InitMercatorCalibration();
        }

        public override async Task<bool> ViewHasChanged(ITheNewMapControl mapcontrol, CurrentView view0, bool wantfullrefresh, CancellationToken cancellationtoken)
        {
            if (await base.ViewHasChanged(mapcontrol, view0, wantfullrefresh, cancellationtoken) == false)
                return false;

            try
            {
                // half a screen more on each side, so that small pans need no new tiles
                var view = _currentView.Clone(2);
                var scene = new SceneElementsCollection();

                foreach (var t in WebTiles.TileListArea(view.CurrentAreaWgs, view.Level))
                {
                    if (cancellationtoken.CheckCancelRequested("webtile.gettile"))
                        return false;

                    var image = await _tiles.GetTile(t.X, t.Y, t.Z);
                    if (image == null)
                        continue;

                    // tile corners in meters around the origin, moved to the projected plane (0/0 north-west, y south)
                    t.GeoCornersMeter(out double l, out double r, out double t_, out double b_);
                    scene.AddElement(1, (float)(l + HalfWorld), (float)(HalfWorld - t_), (float)(HalfWorld - b_), (float)(r + HalfWorld), image);
                }

                RenderResult?.Dispose();
                RenderResult = new RenderResult { Scene = scene, CurrentView = view };
                IsDirty = false;
                return true;
            }
            catch (Exception ex)
            {
                ex.CreateExeptionMessage(true);
            }
            return !IsDirty;
        }
    }
}
