/*
 * Draws a single track as a vector overlay and hit-tests clicks against it. The scene is built by
 * VectorLayer.GetTrackScene from the track's segments, and Add appends trackpoints while tracking
 * extents. FindAt uses _currentView, so it needs ViewHasChanged to have attached a map control
 * first.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Brinorel.MapEngine.Skia;
using LanraVia.Db;
using LanraVia.Geo;
using LanraVia.Maps;
using LanraVia.Qmv;

namespace Brinorel.MapEngine.Layer
{
    public class TrackLayer : VectorLayer
    {
        public TrackLayer(IMarkEx markex)
        {
            MarkEx = markex;

            LayerExtentsWgs = markex.BoundingBox;

            DrawOrder = 11000;
        }

        public async override Task FindAt(object parameter, List<IMarkEx> hits)
        {
            if (parameter is Coordinate point)
            {
                // The tolerance is 20 pixels converted to degrees; at 0.0001 degrees per pixel it
                // is 0.002 degrees.
                var range = _currentView.ResolutionDegreePerPixel * 20;
                var idx = MarkEx.Track.HitPoint(point, range);
                if (idx >= 0)
                {
                    // A vertex hit records that point's index. A hit on a line between points
                    // records PointIdx -1, so callers can tell the two apart.
                    MarkEx.MouseHit = new MouseHit() { PointIdx = idx };
                    hits.Add(MarkEx);
                }
                else
                {
                    idx = MarkEx.Track.HitLine(point, range, true);
                    if (idx >= 0)
                    {
                        MarkEx.MouseHit = new MouseHit() { PointIdx = -1 };
                        hits.Add(MarkEx);
                    }
                }
            }
            else
                await base.FindAt(parameter, hits);
        }

        /////////////////////////////
        ///     TRACK
        /////////////////////////////
        public override void Add(IMarkEx markex)
        {
            // Only trackpoints are accepted; any other mark is ignored. Each one widens the
            // extents and is appended to the end of the track.
            if (markex is TrackpointEx tp)
            {
                var trackpoint = tp.Mark as Trackpoint;
                LayerExtentsWgs.Join(trackpoint.Coordinate);

                MarkEx.Track.AddPoint(trackpoint);
                IsDirty = true;
            }
        }

        public override async Task<bool> ViewHasChanged(ITheNewMapControl mapcontrol, CurrentView view0, bool wantfullrefresh, CancellationToken cancellationtoken)
        {

            if (!await base.ViewHasChanged(mapcontrol, view0, wantfullrefresh, cancellationtoken))
                return false;

            try
            {
                var view = _currentView.Clone();
                var scene = GetTrackScene(MarkEx.Track, cancellationtoken);
                // A null scene means rendering was cancelled; the old RenderResult is kept and the
                // layer stays dirty.
                if (scene != null)
                {
                    RenderResult?.Dispose();
                    RenderResult = new RenderResult()
                    {
                        Scene = scene,
                        CurrentView = view,
                        NeedClip = true
                    };

                    IsDirty = false;
                }
            }
            catch (Exception)
            { }

            return true;
        }
    }
}
