/*
 * Loads a set of marks and draws them as one combined overlay. The marks are either downloaded
 * from a web source (a GPX or KML/KMZ file, or a `.url` shortcut that points to one) or handed in
 * directly. SetNewSelection splits the set into child layers: one TrackLayer per track, one
 * RouteLayer per route and a single WpLayer for all waypoints. FindAt and ViewHasChanged pass
 * their work down to those children. ViewHasChanged then merges the children's scene elements into
 * this layer's own RenderResult, so the map renders the whole selection as a single layer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LanraVia;
using LanraVia.Db;
using LanraVia.Files;
using LanraVia.Geo;
using LanraVia.Maps;
using LanraVia.Qmv;

namespace Brinorel.MapEngine.Layer
{
    public class SelectionLayer : VectorLayer
    {
        /// <summary>
        /// Child layers are null until SetNewSelection has run, so every method that uses them
        /// checks for null first.
        /// </summary>
        private List<TrackLayer> _trackLayer;
        private List<RouteLayer> _routeLayer;
        private WpLayer _wpLayer;
        public SelectionLayer(IMarkEx markex)
        {
            MarkEx = markex;

            LayerExtentsWgs = markex.BoundingBox;
        }


        /// <summary>
        /// Returns null when the source has an unsupported extension, is not a web URL, cannot be
        /// resolved or parsed, or when any exception is thrown. A non-web source leaves localfile
        /// empty, so the File.Exists check further down fails and null is returned.
        /// </summary>
        protected async Task<Selection> DownloadData(string tempdir)
        {
            try
            {
                if (!MarkEx.Mark.Source.MatchExtension("kml", "kmz", "gpx", "url"))
                    return null;

                var localfile = "";

                // For a shortcut, the downloaded text is searched for a line that mentions a GPX
                // or KML/KMZ file. The text after "?q=" up to the next "&" becomes the real
                // download URL. If nothing matches, url stays empty and nothing is downloaded.
                if (MarkEx.Mark.Source.IsWebUrl())
                {
                    var url = MarkEx.Mark.Source;
                    if (url.Extension() == ".url")
                    {
                        url = "";
                        var result = await HelperWeb.DownloadAsyncResult(MarkEx.Mark.Source);
                        if (result.IsOk)
                        {
                            var txt = result.ResultAsString;
                            if (txt.ContainsCaseInvariant("URL=http://maps.google.de/maps?q="))
                            {
                                var line = txt.Split('\n').FirstOrDefault(l => l.Contains(".kmz") || l.Contains(".kml") || l.Contains(".gpx"));
                                if (!string.IsNullOrEmpty(line))
                                {
                                    var idx1 = line.IndexOf("?q=") + 3;
                                    var idx2 = line.IndexOf("&", idx1);
                                    if (idx1 > 1 && idx2 > idx1)
                                        url = line.Substring(idx1, idx2 - idx1);
                                }
                            }
                        }
                    }

                    if (!string.IsNullOrEmpty(url))
                    {
                        // The local name is the last path segment of the URL inside tempdir, so
                        // two sources whose URLs end in the same file name share one cached file.
                        localfile = System.IO.Path.Combine(tempdir, url.Split('/').Last());
                        // An existing file is reused without downloading again. A download that
                        // fails halfway removes its partial file.
                        if (!System.IO.File.Exists(localfile))
                            try
                            {
                                using (var stream = System.IO.File.Create(localfile))
                                    await HelperWeb.DownloadFile(url, stream);
                            }
                            catch
                            {
                                System.IO.File.Delete(localfile);
                                throw;
                            }
                    }
                }

                if (System.IO.File.Exists(localfile))
                    switch (System.IO.Path.GetExtension(localfile).ToLower())
                    {
                        case ".gpx":
                            var gpx = new LanraVia.Xml.GpxManager();
                            await gpx.ReadFile(localfile);
                            return new Selection(gpx.Marks);
                        case ".kml":
                        case ".kmz":
                            var kml = new LanraVia.Xml.KmlManager();
                            await kml.ReadKml(localfile);
                            return new Selection(kml.Marks);
                        default:
                            // A downloaded file with any other extension is not parsed; its local
                            // path is appended to the mark's info text instead.
                            MarkEx.Mark.Info += "\n\n" + localfile;
                            break;
                    }

                return null;
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                // Completion is reported with FinishOk and progress 0 on every exit path,
                // including the null returns and swallowed exceptions.
                _reportProgress?.Invoke("", eReportStatus.FinishOk, 0);
            }
        }

        /// <summary>
        /// Replaces all child layers and the extents with new ones built from markexs, then asks
        /// the map to redraw. _mapControl is null until the first ViewHasChanged, and in that case
        /// no refresh is requested here.
        /// </summary>
        protected void SetNewSelection(Selection markexs)
        {
            LayerExtentsWgs = markexs.BoundingBox;

            _trackLayer = markexs.Where(m => m.Datatype == EnumsConsts.eDatatypes.Track)
                .Select(t => new TrackLayer(t) { IsVisible = true }).ToList();

            _routeLayer = markexs.Where(m => m.Datatype == EnumsConsts.eDatatypes.Route)
                .Select(t => new RouteLayer(t) { IsVisible = true }).ToList();
            _wpLayer = new WpLayer() { IsVisible = true };
            foreach (IMarkEx wp in markexs.Where(m => m.Datatype == EnumsConsts.eDatatypes.Waypoint))
                _wpLayer.Add(wp);

            IsDirty = true;

            _mapControl?.Refresh(RenderLoopFlags.LayerDirty);
        }

        public async override Task FindAt(object parameter, List<IMarkEx> hits)
        {
            if (_dontFindMe) return;
            if (LayerExtentsWgs == null) return;

            // A null parameter means the whole selection is hit, so the layer's own MarkEx is
            // returned rather than any child mark.
            if (parameter == null)
            {
                hits.Add(MarkEx);
                return;
            }

            if (_trackLayer != null)
                foreach (var layer in _trackLayer)
                    await layer.FindAt(parameter, hits);

            if (_routeLayer != null)
                foreach (var layer in _routeLayer)
                    await layer.FindAt(parameter, hits);

            if (_wpLayer != null)
                await _wpLayer.FindAt(parameter, hits);
        }
       
        /// <summary>
        /// Returns false when the base class finds nothing to redraw. Otherwise every child is
        /// re-rendered with a forced full refresh and their elements are joined into one scene in
        /// this order: tracks, then routes, then waypoints.
        /// </summary>
        public override async Task<bool> ViewHasChanged(ITheNewMapControl mapcontrol, CurrentView view0, bool wantfullrefresh, CancellationToken cancellationtoken)
        {
            if (!await base.ViewHasChanged(mapcontrol, view0, wantfullrefresh, cancellationtoken))
                return false;

            VisibleInCurrentView = LayerExtentsWgs.IsIntersecting(view0.CurrentAreaWgs);

            try
            {
                var view = _currentView.Clone();
                var scene = new Skia.SceneElementsCollection();


                if (_trackLayer != null)
                    foreach (var layer in _trackLayer)
                    {
                        await layer.ViewHasChanged(mapcontrol, view0, true, cancellationtoken);
                        scene.Join(layer.RenderResult?.Scene?.Elements);
                    }

                if (_routeLayer != null)
                    foreach (var layer in _routeLayer)
                    {
                        await layer.ViewHasChanged(mapcontrol, view0, true, cancellationtoken);
                        scene.Join(layer.RenderResult?.Scene?.Elements);
                    }

                if (_wpLayer != null)
                {
                    await _wpLayer.ViewHasChanged(mapcontrol, view0, true, cancellationtoken);
                    scene.Join(_wpLayer.RenderResult.Scene.Elements);
                }

                // The previous result is disposed before being replaced, so each RenderResult is
                // owned by exactly one layer at a time.
                RenderResult?.Dispose();
                RenderResult = new RenderResult()
                {
                    Scene = scene,
                    CurrentView = view,
                    NeedClip = true
                };

                IsDirty = false;
            }
            catch (Exception)
            {                
            }

            // An exception before IsDirty is cleared keeps the layer dirty, so the method returns
            // false and the next view change retries.
            return !IsDirty;
        }
    }
}
