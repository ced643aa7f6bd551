/*
 * Draws a route as a map layer. The track is taken from the mark at construction and again on
 * track updates. ViewHasChanged turns that track and the route's relevant waypoints into a scene
 * stored as RenderResult. FindAt tests waypoints against their symbol size in pixels and tests the
 * track line within a 20-pixel radius, recording the hit track point and route leg. Remove trims
 * track points already travelled and marks the layer dirty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LanraVia;
using LanraVia.Db;
using LanraVia.Db.Style;
using LanraVia.Geo;
using LanraVia.Maps;
using LanraVia.Navi;
using LanraVia.Qmv;
using Brinorel.MapEngine.Skia;

namespace Brinorel.MapEngine.Layer
{
    public class RouteLayer : VectorLayer
    {
        /// <summary>
        /// The track drawn by this layer; assigned from markex.Track.Clone at construction and on
        /// track updates, and trimmed by Remove.
        /// </summary>
        Segments _track;
        /// <summary>
        /// Time of the last successful Remove.
        /// </summary>
        DateTime _lastRrefresh = DateTime.Now;

        public RouteLayer(IMarkEx markex)
        {
            MarkEx = markex;
            LayerExtentsWgs = markex.BoundingBox;
            // Active routes use the static DRAWORDER_ACTIVEROUTE, which QmvLayer may lower while
            // rendering highways; other routes use 12000. The value is read only here, once.
            DrawOrder = markex.IsActiveRoute() ? Style.DRAWORDER_ACTIVEROUTE : 12000;
            _track = markex.Track.Clone;
        }

        public override bool Contains(IMarkEx markex)
        {
            if (base.Contains(markex))
                return true;

            // A waypoint of this route also counts as part of the layer.
            if (markex is RouteWaypointEx && (MarkEx as RouteEx).RWPs.Contains(markex.Mark as RouteWaypoint))
                return true;

            return false;
        }

        public override void Update(IMarkEx markex, WhatsChanging whatschanging)
        {
            // Use markex as parameter because markex could be waypoint or route

            if (whatschanging == WhatsChanging.Track)
            {
                _track = markex.Track.Clone; // _track can be extended by Simulator
            }

            base.Update(markex, whatschanging);
        }

        public override async Task FindAt(object parameter, List<IMarkEx> hits)
        {
            // FindAt is used to
            // 1 find waypoints and routes which to select
            // 2 to show the coordinates of POIs beloning to qvwpfiles
            if (parameter is Coordinate) // find mark
            {
                // Set when a waypoint was hit, so the route itself is not added again for the same
                // click.
                bool ishitswaypoint = false;

                foreach (RouteWaypoint rwp in (MarkEx as RouteEx).RWPs)
                {
                    if (rwp.IsRelevant)
                    {
                        // A waypoint is hit when its pixel distance from the click is below its
                        // symbol size in pixels.
                        double resolution = DistancePixel((Coordinate)parameter, rwp.Coordinate);
                        float symbolsize = rwp.Size1.StyleSizeToSymbolPixel();
                        if (resolution < symbolsize)
                        {
                            hits.Add(DbHelper.NewMarkEx(rwp, MarkEx.Viewmodel, null, MarkEx));
                            ishitswaypoint = true;
                        }
                    }
                }

                {
                    Coordinate c = (Coordinate)parameter;

                    // The track hit radius is 20 pixels in degrees, e.g. 0.002 degrees at 0.0001
                    // degrees per pixel.
                    double hitradius = _currentView.ResolutionDegreePerPixel * 20;

                    int trackpointidx = MarkEx.Track.HitLine(c, hitradius, true);

                    // HitLine gives the index of the hit track point, or a negative value on a
                    // miss.
                    if (trackpointidx >= 0)
                    {
                        Segment simulatedtrack = (MarkEx as RouteEx).Navi.ResultTrack;
                        simulatedtrack.RecalcTrpIdx2RwpIdx((MarkEx as RouteEx).RWPs);
                        // The point-to-waypoint mapping is recalculated from the current waypoints
                        // first; the leg is one less than the next waypoint after the hit point,
                        // so a hit before waypoint 3 gives leg 2.
                        int rwpidx = simulatedtrack.GetNextRwpIdx(trackpointidx) - 1;

                        // The hit position is stored on the mark even when a waypoint was also
                        // hit.
                        MarkEx.MouseHit = new MouseHit
                        {
                            PointIdx = trackpointidx,
                            LineIdx = rwpidx
                        };

                        if (!ishitswaypoint)
                            hits.Add(MarkEx);
                    }
                }
            }
            else // hittest region
            {
                await base.FindAt(parameter, hits); // Lets see what LayerEx knows about the topmost mark, often markex.Mark.Layer == 0
            }
        }

        public override void Remove(Coordinate coordinate)
        {
            try
            {
                Segment track = _track.FirstOrDefault();
                if (track.Count == 0)
                    return;

                NaviStatus status = (MarkEx as RouteEx).Navi.Status;

                // tjakade bort de första punkterna på banan och flyttade första kvarvarande
                // punkten till aktuell koordinat

                int distance = track.Count - status.TrpPointsToGo - 1;
                // Removes points already passed: with 50 points and 10 to go, 39 are removed,
                // leaving 11, the first of which then moves to the given coordinate.
                if (distance > 0)
                {
                    for (int i = 0; i < distance; i++)
                    {
                        track.RemoveAt(0);
                    }
                }

                track[0].Coordinate = coordinate;
                double timesince = (DateTime.Now - _lastRrefresh).TotalSeconds;

                LayerExtentsWgs = MarkEx.BoundingBox; // update the box

                // ViewHasChanged clears this flag once it has rebuilt the scene.
                IsDirty = true;
                _lastRrefresh = DateTime.Now;
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Returns true once a scene is built and the dirty flag is cleared; cancellation, or a
        /// null scene from GetTrackScene, keeps the old RenderResult and flag.
        /// </summary>
        public override async Task<bool> ViewHasChanged(ITheNewMapControl mapcontrol, CurrentView view0, bool wantfullrefresh, CancellationToken cancellationtoken)
        {
            if (!await base.ViewHasChanged(mapcontrol, view0, wantfullrefresh, cancellationtoken))
                return false;

            try
            {
                CurrentView view1 = _currentView.Clone(2); // cell must be emnlarged to avoid suddden drawing when panning

                var scene = GetTrackScene(_track, cancellationtoken);

                if (scene != null)
                {
                    foreach (RouteWaypoint rwp in (MarkEx as RouteEx).RWPs)
                    {
                        if (rwp.IsRelevant)
                        {
                            if (HelperX.CheckCancelRequested(cancellationtoken, "routelayer.addrwptoscene"))
                                return false;

                            Coordinate coordinate = rwp.Coordinate;
                            LatLonsToProjected(coordinate, out float lon, out float lat);
                            // Only waypoints inside the cloned view area are added.
                            if (view1.CurrentAreaProjected.IsPointIn(lat, lon, 0))
                            {
                                // Icon and label both draw at 12001, one above the 12000 used for
                                // inactive routes.
                                var iconstyle = rwp.ToIconStyleExtra(12001, 1); // attention to "1"!
                                var labelstyle = rwp.ToLabelStyleExtra(12001, 1);
                                if (iconstyle != null)
                                {
                                    scene.AddElement(iconstyle.Draworder, lon, lat, iconstyle, null, 0);
                                    // A label with an icon is offset by the icon size scaled to
                                    // the device.
                                    if (labelstyle != null)
                                        labelstyle.Dy = _currentView.WithDeviveScale(iconstyle.Size);
                                }

                                if (labelstyle != null)
                                    scene.AddElement(labelstyle.Draworder, lon, lat, labelstyle, rwp.Name, 0);
                            }
                        }
                    }


                    RenderResult?.Dispose();
                    // Unlike QmvLayer's result, this one asks for clipping.
                    RenderResult = new RenderResult { Scene = scene, CurrentView = view1, NeedClip = true };


                    IsDirty = false;
                }
            }
            catch (Exception)
            {

            }

            return IsDirty == false;
        }
    }
}
