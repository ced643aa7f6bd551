/*
 * Draws weather icons and labels for points spread over the current view. Init has to run before a
 * WeatherLayer is constructed, because the constructor binds the layer to the shared WeatherMapEx
 * mark and reads its MapItem. ViewHasChanged compares the mark's TempFlags with the last used
 * weather selection, then queries a weather service for each map tile on a background task. A
 * continuation turns the results into a scene, stores it as RenderResult, sets _thereIsNewStuff
 * and requests a refresh, whose next ViewHasChanged call reports the finished result once.
 */
using Brinorel.MapEngine.Skia;
using LanraVia;
using LanraVia.Db;
using LanraVia.Db.Style;
using LanraVia.Geo;
using LanraVia.Maps.Projection;
using LanraVia.Portal;
using LanraVia.Portal.Weather;
using LanraVia.Qmv;
using LanraVia.Tiles;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Zeigt auf der Karte das Wetter an, das an vielen Orten innerhalb der View liegt.
/// </summary>

namespace Brinorel.MapEngine.Layer
{
    public class WeatherLayer : VectorLayer
    {

        static public IMarkEx WeatherMapEx { get;private set; }

        /// <summary>
        /// Creates the one mark that every WeatherLayer constructor binds to; defaultweatherflags
        /// become its TempFlags, which ViewHasChanged reads as the eWhatWeather selection.
        /// </summary>
        public static void Init(int defaultweatherflags)
        {
            WeatherMapEx = new MapEx(new MapItem()
                {
                    Name="Weather",
                    Flags=int.MinValue,
                    TempFlags= defaultweatherflags,
                    Layer=1000
                }, null);
            
        }

        /// <summary>
        /// Weather selection of the last started fetch; it is compared with the mark's TempFlags to
        /// detect a changed selection.
        /// </summary>
        private eWhatWeather _weatherFlags;
        private MapItem og;
  

        public WeatherLayer()
        {
            try
            {//Eine normale Kartenhintergrund,aber bei der nix angezeigt wird. Nur als Platzhalter.
                MarkEx =WeatherMapEx;
                LayerExtentsWgs = WebMercator.World;
                og = MarkEx.Mark as MapItem;

                _dontFindMe = true;
                DrawOrder = 10500;
            }
            catch (Exception ex)
            {
                HelperX.CreateExeptionMessage(ex);
            }
        }

        /// <summary>
        /// Set by the fetch continuation once a new RenderResult is stored, so the following
        /// ViewHasChanged returns true exactly once even when the view itself did not change.
        /// </summary>
        bool _thereIsNewStuff = false;


        public override async Task<bool> ViewHasChanged(ITheNewMapControl mapcontrol, CurrentView view0, bool wantfullrefresh, CancellationToken cancellationtoken)
        {
            bool anychanges = await base.ViewHasChanged(mapcontrol, view0, wantfullrefresh, cancellationtoken);

            // Read again on every call because the shared mark's TempFlags can change between
            // calls.
            og = MarkEx.Mark as MapItem;
            eWhatWeather flgs = (eWhatWeather)og.TempFlags;
            if (!anychanges)
                anychanges = flgs != _weatherFlags;

  
            if (!anychanges)
            {
                if (_thereIsNewStuff)
                {
                    _thereIsNewStuff = false;
                    return true;
                }
                else
                    return false;
            }

            _thereIsNewStuff = false;
            _weatherFlags = flgs;
            // Filled by the background task and read by the continuation, which only starts after
            // that task has finished, so the two never use the list at the same time.
            List<Waypoint> _weatherIcons = new List<Waypoint>();

            //Hintergrundthread, der das Wetter sammelt.
            Task.Run(async () => { 
              
                try
                {
                    var weatheroptions = new Parameter() { Hour = (int)(og.Datetime - new DateTime(2000, 1, 1)).TotalHours, What = _weatherFlags };
                    // Tiles are taken two levels finer than the view, capped at 16, and the next
                    // coarser level is used when that gives more than 25 tiles. For example, view
                    // level 12 asks for level 14 and falls back to 13 when level 14 gives over 25
                    // tiles.
                    int level = _currentView.Level + 2;
                    if (level > 16)
                        level = 16;
                    var tilelist = WebTiles.TileListArea(_currentView.CurrentAreaWgs, level, 0);
                    if (tilelist.Count > 25)
                        tilelist = WebTiles.TileListArea(_currentView.CurrentAreaWgs, level - 1, 0);
                    foreach (var tile in tilelist)
                    {
                        if (cancellationtoken.IsCancellationRequested)
                            break;

                        if (_weatherFlags.HasFlag(eWhatWeather.Wind) && _weatherFlags.HasFlag(eWhatWeather.Owm))
                        {//Pfeile und Fahnen bei Openweathermap.org
                            // Checkerboard pattern: tiles whose X and Y are both even or both odd
                            // get arrows, the others get wind barbs, e.g. tile (4,6) gets arrows
                            // and (4,7) gets barbs. weatheroptions is one object reused as Tag for
                            // every tile, so What is set again for each tile.
                            var isevenxy = (tile.X.IsEven()) ? tile.Y.IsEven() : tile.Y.IsOdd();
                            weatheroptions.What = (isevenxy) ? eWhatWeather.Arrows : eWhatWeather.WindBarbs;
                        }

                        tile.RecalcBounds();
                        var center = new Coordinate(tile.CenterLatitude, tile.CenterLongtitude);
                        var sj = new SearchJob(eSearchWhere.LocationMap)
                        {
                            Center = new Coordinate(center.Latitude, center.Longitude),
                            Tag = weatheroptions
                        };
                        // Yr is asked when its flag is set, otherwise OpenWeather. The search is
                        // awaited before the next tile starts, so the first returned mark gets
                        // this tile's What value.
                        var result = await (_weatherFlags.HasFlag(eWhatWeather.Yr) ? YrWeather.Instance() : OpenWeather.Instance()).Search(sj);
                        if (result.HasResult)
                        {
                            var mark = result.Marks.FirstOrDefault().Mark;
                            mark.Flags = (int)weatheroptions.What;
                            _weatherIcons.Add(mark as Waypoint);
                        }

                    }
                    return;
                }
                catch (Exception ex)
                {
              
                }
            } ).ContinueWith((t)=>{

                //Beim Hintergrundthread erst, wenn der fertig ist, sind wir hier
                var scene = new SceneElementsCollection();
                // The continuation also runs when the loop stopped on cancellation or an
                // exception, so it draws whatever icons were collected so far.
                var oldcurrentview=_currentView.Clone();
                foreach (var mark in _weatherIcons)
                {
                    //Zeichensymbole auf der Karte:

                    LatLonsToProjected(mark.Coordinate, out float x, out float y);
                    // Icons near the view centre are moved aside: when the Delta between half the
                    // width and x is under 50, x moves 50 right, and y also moves 50 down when it
                    // is near the vertical centre in the same way.
                    if ((_currentView.Width / 2d).Delta(x) < 50)
                    {
                        x += 50;
                        if ((_currentView.Height / 2d).Delta(y) < 50)
                            y += 50;
                    }

                    mark.Size1 = _currentView.WithDeviveScale(60);
                    var icon = mark.ToIconStyleExtra(DrawOrder, 1);
                    var label = mark.ToLabelStyleExtra(DrawOrder + 1, 1);
                    if (icon != null)
                    {
                        // Wind icons are rotated by Course - 90 + 180, which is Course + 90; a
                        // course of 0 gives 90 degrees. Other icons are drawn without rotation.
                        float dref = (((eWhatWeather)mark.Flags).HasFlag(eWhatWeather.Wind)) ? (float)(mark.Course - 90 + 180) : 0;
                        scene.AddElement(icon.Draworder, x, y, icon, null, dref);
                        if (label != null)
                        {
                            // The label is offset below the icon only when there is an icon;
                            // without one the label keeps its own Dy.
                            label.Dy = _currentView.WithDeviveScale(40d);
                        }
                    }
                    if (label != null)
                        scene.AddElement(label.Draworder, x, y, label, mark.Name);
                }

                if (!HelperX.CheckCancelRequested(cancellationtoken, "LayerWeatherIcons set renderresult"))
                {
                    this.RenderResult?.Dispose();
                    this.RenderResult = new RenderResult()
                    {
                        Scene = scene,
                        CurrentView = oldcurrentview
                    };
                    // The refresh leads to another ViewHasChanged call, which sees this flag and
                    // reports the finished result.
                    _thereIsNewStuff = true;
                    mapcontrol.Refresh(RenderLoopFlags.CamChanged);
                }

                return;
            });

            //Beim ersten Durchlauf (nur dann!) kommt IsDirty anders herum zurück, damit wir erst beim zweiten Durchlauf ein mapcontrol.Refresh bekommen.
                return !IsDirty;
        }

    }
}
