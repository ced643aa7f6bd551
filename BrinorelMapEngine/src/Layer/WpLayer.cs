/*
 * Keeps point marks in a list and draws the visible ones as icons with labels. Add, Remove and
 * Update keep the list and the layer's WGS extent in step. Remove and Update also mark the layer
 * dirty and request a redraw. ViewHasChanged rebuilds the whole scene from the list when the base
 * reports a change, and FindAt runs hit tests against the same list.
 */
using Brinorel.MapEngine.Skia;
using LanraVia;
using LanraVia.Db;
using LanraVia.Db.Style;
using LanraVia.Geo;
using LanraVia.Qmv;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Verwaltet alle möglichen waypoints von der Datenbank, die vom Anzeigelevel unterstützt werden. 
/// </summary>
namespace Brinorel.MapEngine.Layer
{
    public class WpLayer:VectorLayer
    {
        /// <summary>
        /// Contains, Remove and Update match marks with IsSame, not by reference.
        /// </summary>
        List<IMarkEx> _markexs;

        public WpLayer()
        {
            try
            {
                LayerExtentsWgs = new LocationArea();
                _markexs = new List<IMarkEx>();
                DrawOrder = (int)LayerDrawOrder.Pois;
            }
            catch (Exception ex)
            {
                HelperX.CreateExeptionMessage(ex);
            }
        }

        public override async Task FindAt(object parameter, List<IMarkEx> hits)
        {
            // A null parameter returns every held mark, hidden ones included. A Coordinate returns
            // the visible marks whose pixel distance is below their symbol size.
            if (parameter == null)
            {
                hits.AddRange(_markexs);
            }
            else if (parameter is Coordinate)
            {
               var coo = (Coordinate)parameter;
               foreach(var mex in _markexs)
                {
                    if(!mex.Hidden &&  DistancePixel(coo, ((IMarkPoint)mex.Mark).Coordinate)<((IMarkStyle)mex.Mark).Size1.StyleSizeToSymbolPixel())
                        hits.Add(mex);
                }

            }

        }


        public override bool Contains(IMarkEx markex)
        {
            return _markexs.FirstOrDefault(m => m.IsSame(markex)) != null;
        }


        public override void Add(IMarkEx markex)
        {
            // MarkEx ends up as the most recently added mark. The extent only grows here; it
            // shrinks only when Remove or a coordinate Update recomputes it.
            MarkEx = markex;
            _markexs.Add(markex);
            LayerExtentsWgs.Join(markex.BoundingBox);
        }


        public override void Remove( IMarkEx markex)
        {
            // Callers hand a new object for the same mark (as Contains), so the held one is removed.
            if (_markexs.Remove(_markexs.FirstOrDefault(m => m.IsSame(markex))))
            {
                LayerExtentsWgs = new LocationArea((_markexs.Select(m => (IMarkPoint)m.Mark)).ToList());
            }

            // The layer is marked dirty and refreshed even when no matching mark was found.
            IsDirty = true;
            this._mapControl?.Refresh(RenderLoopFlags.LayerDirty);
        }

        public override void Update(IMarkEx markex, WhatsChanging whatschanging)
        {
            if (_markexs.FirstOrDefault(m => m.IsSame( markex)) != null)
            {
                // Only a coordinate change can move the extent, so only then is it recomputed from
                // all points.
                if(whatschanging== WhatsChanging.Coordinate)
                    LayerExtentsWgs = new LocationArea((_markexs.Select(m => (IMarkPoint)m.Mark)).ToList());


                IsDirty = true;
                this._mapControl?.Refresh(RenderLoopFlags.LayerDirty);
            }
        }

        public  override async Task<bool> ViewHasChanged(ITheNewMapControl mapcontrol, CurrentView view0, bool wantfullrefresh, CancellationToken cancellationtoken)
        {

            bool anychanges = await base.ViewHasChanged(mapcontrol, view0, wantfullrefresh, cancellationtoken);//Beim ersten Mal immer true

            if (!anychanges)
                return false;


            try
            {
                var oldcurrentview = _currentView.Clone(2);
                var scene = new SceneElementsCollection();
                foreach (var mark in _markexs)
                {
                    if (!mark.Hidden)
                    {
                        // On cancellation the previous RenderResult stays in place and false is
                        // returned.
                        if (cancellationtoken.CheckCancelRequested("wplayer.addtoscene"))
                            return false;


                        var coo = ((IMarkPoint)mark.Mark).Coordinate;
                        LatLonsToProjected(coo, out float x, out float y);
                        // Marks outside the cloned view's projected area are skipped; IsPointIn
                        // takes y before x.
                        if (oldcurrentview.CurrentAreaProjected.IsPointIn(y,x)){ 
                            var icon = mark.Mark.ToIconStyleExtra(DrawOrder, 1);
                        // Labels get a draw order 10000 above the layer's own DrawOrder.
                        var label = mark.Mark.ToLabelStyleExtra(DrawOrder + 10000, 1);
                        if (icon != null)
                        {
                            // Only my-location and shared-location marks are rotated, by the
                            // coordinate's course; all other marks are drawn at 0 degrees.
                            double deg = ((mark.IsMyLocation() || mark.IsSharedLocation()) ? coo.Course : 0d);

                            scene.AddElement(icon.Draworder, x, y, icon,null ,deg);
                            if (label != null)
                            {
                                // The label offset is 0.7 of the icon size, then device-scaled; an
                                // icon size of 20 gives 14 before scaling.
                                label.Dy = _currentView.WithDeviveScale(icon.Size * 0.7);
                            }
                        }
                        if (label != null)
                            scene.AddElement(label.Draworder, x, y, label, mark.Mark.Name);
                        }
                    }
                }
                if (!cancellationtoken.CheckCancelRequested("set renderresult"))
                {

                    RenderResult?.Dispose();
                    RenderResult = new RenderResult()
                    {
                        Scene = scene,
                        CurrentView = oldcurrentview
                    };
                    // IsDirty is cleared only after the new result is stored, so a pass that
                    // throws leaves it as it was.
                    IsDirty = false;
                }

            }
            catch (Exception ex)
            {

            }

            return !IsDirty;
        }

     
    }
}
