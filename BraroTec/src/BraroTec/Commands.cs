/*
 * Builds and runs the map context menu for a mark: waypoints, routes, route waypoints, tracks,
 * single trackpoints and POIs. OpenContextMenu derives type flags from the mark, picks commands by
 * where the menu was opened, sorts them and turns them into localized labels plus an optional
 * delete label. It shows them in an action sheet and then dispatches by comparing the chosen text
 * with those same labels. Most actions hand off to MapPage, its TaskSlider, the map control's drag
 * mode or the database helpers. DeleteMark and ToggleVisible are shared helpers that the menu also
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using LanraVia;
using BraroTec.Db;
using BraroTec.Maps;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using LanraVia.Db;
using LanraVia.Db.Style;
using LanraVia.Localization;
using LanraVia.Portal;
using LanraVia.Geo;
using LanraVia.Maps;
using Brinorel.MapEngine;

namespace BraroTec
{
    /// <summary>
    /// Static command hub; the enums drive both which entries a menu shows and the order they
    /// appear in.
    /// </summary>
    public class Commands
    {
        /// <summary>
        /// The declaration order matters: OpenContextMenu sorts the chosen commands by their enum
        /// value, so reordering members here reorders every menu.
        /// </summary>
        public enum eCommands { addtoroute, setstartpoint, hidemark, showmark, navigate, navistop, saveasnew, properties, share, edit, duplicate, revert, measureadd, measurestart, measurenew, startroutehere, startroundtriphere, insertrwp, googlemaps, optimizeroute, rwpmoveup, rwpmovedown, addrwplast, addrwpfirst, undo, move, trpmenue, zoom, infolist, infoxy, cursor, cursordest, cursordestinfo, addblockage }
        /// <summary>
        /// Where the menu was opened from; OpenContextMenu uses it to choose a different command
        /// set for each caller.
        /// </summary>
        public enum eFrom { map, routeedit, properties, rwplist, pm, search }

        /// <summary>
        /// coo is the tapped map position; with it, a route or track tap resolves to a line and
        /// point index. maplayout is needed only for drag actions, and measureinfo for measurement
        /// actions. trpmenue=true reopens the menu focused on the tapped trackpoint.
        /// </summary>
        public static async Task OpenContextMenu(IMarkEx markex, eFrom from, Coordinate coo = null, RelativeLayout maplayout = null, BraroTec.Maps.MeasurementDashboard measureinfo = null, bool trpmenue = false)
        {
            string title;
            List<eCommands> commands = new List<eCommands>();
            var mapcontrol = MapPage.MapControl;
            // Exactly one of the datatype flags is true for the five handled types; istrp becomes
            // true only when a tap on a route or track resolves to a trackpoint.
            bool isrt = (markex.Datatype == EnumsConsts.eDatatypes.Route), iswp = (markex.Datatype == EnumsConsts.eDatatypes.Waypoint), isrt_ = (markex.Datatype == EnumsConsts.eDatatypes.RouteWP), istr = (markex.Datatype == EnumsConsts.eDatatypes.Track), istrp = false;
            bool ispoi = (markex.Datatype == EnumsConsts.eDatatypes.Poi);

            // A mark counts as stored only with a view model and a non-zero database id; unstored
            // marks get no delete entry.
            bool isstored = (markex.Viewmodel != null && markex.Mark.Id != 0);
            bool isinternal = markex.IsInternal();
            Trackpoint trp = null;
            // For a route waypoint this is the owning route, for a route the route itself, and
            // null for every other type.
            var routeex = (isrt_ ? (markex as IMarkPointEx).Parent as RouteEx : markex as RouteEx);
            // The route waypoint to delete when the route-waypoint delete entry is chosen.
            RouteWaypoint rwp = (isrt_ ? markex.Mark as RouteWaypoint : null);
            // The mark whose points can be undone and rerouted: the owning route for a route
            // waypoint, otherwise the mark itself if it carries points, else null.
            var markexwithpoints = (routeex ?? markex) as IMarkWithPointsEx;
            // The three delete labels also identify the delete choice after the sheet closes, so
            // each must differ from every other label in the menu.
            string symu = LanraVia.HelperX.FormatDeOrEn(DbHelper.DatatypeToString(EnumsConsts.eDatatypes.Trackpoint), LanraVia.Localization.AppResources.AppBarDeleteButtonText);
            string symrp = LanraVia.HelperX.FormatDeOrEn(DbHelper.DatatypeToString(EnumsConsts.eDatatypes.RouteWP), LanraVia.Localization.AppResources.AppBarDeleteButtonText);
            string symm = LanraVia.HelperX.FormatDeOrEn(DbHelper.DatatypeToString(markex.Datatype), LanraVia.Localization.AppResources.AppBarDeleteButtonText);
            string smesis = "Stop " + LanraVia.Localization.AppResources.Measurement;
            // Route waypoints are titled "RouteName/WaypointName" so the user sees which route
            // they belong to.
            title = isrt_ ? (markex as IMarkPointEx).Parent?.Mark.Name + "/" + markex.Mark.Name : markex.Mark.Name;

            // Stays -1 unless a route or track was tapped at a coordinate; insertrwp is offered
            // only when it is 0 or more.
            int seli = -1;
            if (coo != null && (isrt || istr))
            {
                seli = markex.MouseHit?.LineIdx ?? 0;
                var trks = ((markex as IMarkWithPointsEx))?.Track;
                if (trks != null)
                {
                    // The statistics are made sure before the trackpoint's TotalMeters and the
                    // mark's LengthMeter are read for the title.
                    LanraVia.Db.Statistic.StatsManager.MakeSure(trks);
                    int n = markex.MouseHit?.PointIdx ?? 0;
                    trp = trks.GetPoint(n) as Trackpoint;
                    if (trp != null)
                    {
                        istrp = true;
                        // Only tracks show the point number; routes show distance only.
                        if (markex is TrackEx) title += "  #" + trp.Pos;
                        // Adds "distance along/total length", plus the local timestamp only when
                        // the point's year is after 2000, so points without a real time show no
                        // date.
                        title += "\n" + Units.ToStringDist(trp.TotalMeters) + "/" + Units.ToStringDist((markex as IMarkWithPointsEx).LengthMeter) + (trp.Datetime.Year > 2000 ? " " + trp.DatetimeLocal.ToString() : "");
                        if (markex == App.NaviHelper.ActiveRoute)
                        {
                            // Distance from the current navigation progress to the tapped point.
                            // Example: point at 5000 m, route total 12000 m, 9000 m left, so 3000
                            // m covered and dround is 2000 m. The result is negative for points
                            // already passed.
                            double dround = trp.TotalMeters - (App.NaviHelper.ActiveRoute.Navi.Status.TotalDistMeter - App.NaviHelper.ActiveRoute.Navi.Status.DestDistMeter);
                            title += ", " + Units.ToStringDist(dround) + " from me";
                        }
                    }
                }
            }
            // Chooses the delete label: none for unstored marks, the route-waypoint label for
            // route waypoints, the trackpoint label in trackpoint mode, none for POIs unless
            // opened from properties, and the mark-type label otherwise.
            string delete_text = (!isstored) ? null : (isrt_) ? symrp : (trpmenue && istrp) ? symu : (ispoi && from != eFrom.properties) ? null : symm;

            // menu commands

            System.Action ask_measure_or_new_route_with = () =>
            {
                if (MapPage.TaskSlider.CurrentRouteInPlanning == null)
                {
                    commands.Add(measureinfo != null && measureinfo.IsMeasurement ? eCommands.measureadd  : eCommands.measurestart);
                    commands.Add(eCommands.startroutehere);
                    commands.Add(eCommands.startroundtriphere);
                    commands.Add(eCommands.googlemaps);
                }
                else
                {
                    commands.Add(MapPage.TaskSlider.CurrentRouteInPlanning.Roundtrip ? eCommands.setstartpoint : eCommands.addtoroute);
                }
            };
            // Clears the list first, so commands are filled only by the branches below.
            commands.Clear();
            // Undo comes first and only when the pointed mark has undo history and a map control
            // exists to redraw it.
            if (markexwithpoints != null && mapcontrol != null && markexwithpoints.Undo.CanUndo) commands.Add(eCommands.undo);
            if (from == eFrom.map)
            {
                if (iswp)
                {
                    // Internal waypoints can only be saved as new; stored ones get hide, duplicate
                    // and move instead.
                    if (isinternal)
                        commands.Add(eCommands.saveasnew);
                    else
                    {
                        commands.Add(eCommands.hidemark);
                        commands.Add(eCommands.duplicate);
                        commands.Add(eCommands.move);
                    }
                    ask_measure_or_new_route_with();
                    commands.Add(eCommands.properties);
                    commands.Add(eCommands.share);
                    commands.Add(eCommands.navigate);
                }
                else if (isrt)
                {
                    commands.Add(eCommands.hidemark);
                    commands.Add(eCommands.share);
                    commands.Add(eCommands.duplicate);
                    commands.Add(eCommands.navigate);
                    commands.Add(eCommands.revert);
                    commands.Add(eCommands.edit);
                    commands.Add(eCommands.properties);
                    // Insert is offered only for a route tapped on a line, so seli is a valid
                    // segment index.
                    if (seli >= 0 && isrt) commands.Add(eCommands.insertrwp);
                }
                else if (isrt_)
                {
                    commands.Add(eCommands.move);
                    ask_measure_or_new_route_with();
                }
                else if (istrp && trpmenue)
                {
                    commands.Add(eCommands.move);
                    commands.Add(eCommands.saveasnew);
                    ask_measure_or_new_route_with();
                }
                else if (istr && !trpmenue)
                {
                    commands.Add(eCommands.hidemark);
                    commands.Add(eCommands.share);
                    commands.Add(eCommands.duplicate);
                    commands.Add(eCommands.navigate);
                    commands.Add(eCommands.revert);
                    commands.Add(eCommands.properties);
                    // Offers the trackpoint submenu only when the tap resolved to a trackpoint.
                    if (istrp) commands.Add(eCommands.trpmenue);
                }
            }
            else if (from == eFrom.properties)
            {
                if (iswp)
                {
                    commands.Add(eCommands.hidemark);
                    commands.Add(eCommands.share);
                    commands.Add(eCommands.duplicate);
                    commands.Add(eCommands.navigate);
                    ask_measure_or_new_route_with();
                }
                else if (isrt)
                {
                    commands.Add(eCommands.hidemark);
                    commands.Add(eCommands.share);
                    commands.Add(eCommands.duplicate);
                    commands.Add(eCommands.navigate);
                    commands.Add(eCommands.revert);
                    commands.Add(eCommands.edit);
                }
                else if (!isrt_ && istr)
                {
                    commands.Add(eCommands.hidemark);
                    commands.Add(eCommands.share);
                    commands.Add(eCommands.duplicate);
                    commands.Add(eCommands.navigate);
                    commands.Add(eCommands.revert);
                }
            }
            else if (from == eFrom.rwplist)
            {
                commands.Add(eCommands.properties);
                commands.Add(eCommands.rwpmoveup);
                commands.Add(eCommands.rwpmovedown);
            }
            else if (from == eFrom.pm || (from == eFrom.search))
            {
                // Stored marks open their properties, unstored search results are offered as
                // save-as-new, and the visibility entry reflects the current state.
                commands.Add(isstored ? eCommands.properties : eCommands.saveasnew);
                commands.Add(markex.Mark.Visible ? eCommands.hidemark : eCommands.showmark);
                if (iswp)
                {
                    commands.Add(eCommands.share);
                    commands.Add(eCommands.duplicate);
                    commands.Add(eCommands.navigate);
                    ask_measure_or_new_route_with();
                }
                else if (isrt)
                {
                    commands.Add(eCommands.share);
                    commands.Add(eCommands.duplicate);
                    commands.Add(eCommands.navigate);
                    commands.Add(eCommands.revert);
                    commands.Add(eCommands.edit);
                }
                else if (istr)
                {
                    commands.Add(eCommands.share);
                    commands.Add(eCommands.duplicate);
                    commands.Add(eCommands.navigate);
                }
            }

            // On this platform measurement start, Google Maps and cursor are dropped, and tracks
            // also lose navigate; Remove ignores entries that were never added.
            if (PlatformDependant.IsERX)
            {
                commands.Remove(eCommands.measurestart);
                commands.Remove(eCommands.googlemaps);
                commands.Remove(eCommands.cursor);
                if (istr) commands.Remove(eCommands.navigate);
            }

            // Maps a command to its menu label. The same function is used again to recognize the
            // chosen label, so two commands with equal text trigger the same branch, as
            // setstartpoint and addtoroute do.
            Func<eCommands, string> commandtostring = (eCommands c) =>
            {
                Func<string, string> acw = (string text) =>
                {
                    return text;
                };

                switch (c)
                {
                    // The navigate label names the mark type, so the dispatch below must call this
                    // with the same flags to get a match.
                    case eCommands.navigate: return iswp ? LanraVia.Localization.AppResources.NavigateWp : isrt ? LanraVia.Localization.AppResources.NavigateRoute : LanraVia.Localization.AppResources.Navigate;
                    case eCommands.measurestart: return LanraVia.Localization.AppResources.MeasurementStart;
                    case eCommands.measureadd: return LanraVia.Localization.AppResources.MeasurementAdd;
                    case eCommands.measurenew: return "New measurement";
                    case eCommands.properties: return LanraVia.Localization.AppResources.Properties;
                    case eCommands.edit: return acw(LanraVia.Localization.AppResources.MenuEdit);
                    case eCommands.startroutehere: return LanraVia.Localization.AppResources.CreateNewRouteHere;
                    case eCommands.startroundtriphere: return LanraVia.Localization.AppResources.CreateNewRoundtripHere;
                    case eCommands.setstartpoint:
                    case eCommands.addtoroute: return LanraVia.Localization.AppResources.AddToRoute;
                    case eCommands.insertrwp: return LanraVia.Localization.AppResources.InsertRwp.Replace("RWP",LanraVia.Localization.AppResources.TextDbRouteWP);
                    case eCommands.rwpmoveup: return LanraVia.Localization.AppResources.RwpUp;
                    case eCommands.rwpmovedown: return LanraVia.Localization.AppResources.RwpDown;
                    case eCommands.hidemark: return acw(LanraVia.Localization.AppResources.HideWP);
                    case eCommands.showmark: return acw(LanraVia.Localization.AppResources.TextShowInMap);
                    case eCommands.share: return acw(LanraVia.Localization.AppResources.Share);
                    case eCommands.duplicate: return acw(LanraVia.Localization.AppResources.AppBarDuplicate);
                    // Route and track get their own revert label; any other type falls back to the
                    // plain English text.
                    case eCommands.revert: return isrt ? LanraVia.Localization.AppResources.RouteRevert : (istr ? LanraVia.Localization.AppResources.TrackRevert : "Revert");
                    case eCommands.undo: return LanraVia.Localization.AppResources.UNdo;
                    case eCommands.move: return LanraVia.Localization.AppResources.TextMove;
                    // In trackpoint mode the label says "save as new waypoint", because that
                    // branch creates a waypoint at the trackpoint.
                    case eCommands.saveasnew: return string.Format(LanraVia.Localization.AppResources.SaveAsNew,(istrp ? EnumsConsts.eDatatypes.Waypoint : markex.Datatype).DatatypeToStringProperCase()).Replace("neuen Route speichern", "neue Route speichern");
                    case eCommands.googlemaps: return "Google Maps";
                    case eCommands.navistop: return LanraVia.Localization.AppResources.NaviStop;
                    case eCommands.trpmenue: return String.Format("Menu Trackpoint #{0} ...", trp?.Pos);
                    // Commands without a label here show their enum name with a leading dash.
                    default: return "-" + c.ToString();
                }
            };

            // Sorting by enum value, not by insertion order, fixes the visible order.
            commands.Sort();
            var actions = commands.Select(commandtostring).ToList();
            // The delete label is always appended last, after the sorted entries.
            actions.Add(delete_text);
            string cancel_text = LanraVia.Localization.AppResources.DialogCancel;

            // UWP map gestures are paused while the sheet is open and resumed right after it
            // returns.
            if (Device.RuntimePlatform == Device.UWP && mapcontrol != null) mapcontrol.UwpGesturesPaused = true;
            string dobj = await HelperXF.CurrentPage.DisplayActionSheet(title, cancel_text, null, actions.ToArray());
            if (Device.RuntimePlatform == Device.UWP && mapcontrol != null) mapcontrol.UwpGesturesPaused = false;
            // Drag handler for move. During the drag it writes the new coordinate to the
            // trackpoint or to the point mark and redraws only the position. When the drag ends it
            // recomputes the owning route or track once.
            Action<Coordinate, DragButton.DragButtonStatus> move_action = async (Coordinate newcoo, Brinorel.MapEngine.DragButton.DragButtonStatus status) =>
            {
                if (status == DragButton.DragButtonStatus.OnDrag)
                {
                    // The coordinate must be set before UpdateMark, which redraws from the mark's
                    // current data.
                    if (trp != null) trp.Coordinate = newcoo;
                    else (markex.Mark as IMarkPoint).Coordinate = newcoo; // do it before update 
                    mapcontrol.UpdateMark(markex, WhatsChanging.Position);
                }
                else if (status == DragButton.DragButtonStatus.Finished)
                {
                    await MapPage.UpdateRoute(markexwithpoints, null);
                }
            };
            // A null or empty answer and the cancel text both count as cancel; UWP gestures are
            // resumed as soon as the sheet closes.
            if (string.IsNullOrEmpty(dobj) || dobj == LanraVia.Localization.AppResources.DialogCancel)
            {
                if (Device.RuntimePlatform == Device.UWP && mapcontrol != null) mapcontrol.UwpGesturesPaused = false;
            }
            else if (dobj == commandtostring(eCommands.hidemark) || dobj == commandtostring(eCommands.showmark))
                await Commands.ToggleVisible(markex); // hide / show in map -- explicitely for routes, too
            else if (dobj == commandtostring(eCommands.share))
                MapPage.TaskSlider.ShowShare(markex);
            else if (dobj == commandtostring(eCommands.navigate))
                await MapPage.TaskSlider.ShowNavi(markex);
            else if (dobj == commandtostring(eCommands.navistop))
                await MapPage.TaskSlider.StopNavi(true);
            else if (dobj == commandtostring(eCommands.edit))
                MapPage.TaskSlider.EditRoute(markex);
            else if (dobj == commandtostring(eCommands.startroutehere))
                MapPage.TaskSlider.NewRouteWith(markex, false);
            else if (dobj == commandtostring(eCommands.startroundtriphere))
                MapPage.TaskSlider.NewRouteWith(markex, true);
            else if (dobj == commandtostring(eCommands.properties))
            {
                markex.Mark.Visible = true; // when show properties of track, make the track visible
                MapPage.TaskSlider.ShowProperties(markex, false);
            }
            else if (dobj == commandtostring(eCommands.duplicate))
            {
                var mx = markex.Clone;
                mx.AssignDuplicateName();
                mx.Viewmodel = markex.Viewmodel;
                mx.Mark.IdCat = markex.Mark.IdCat;
                await mx.Save(true);
                await MapPage.UpdateMark(mx, WhatsChanging.Added);
                LanraVia.Db.DataChangedNotifier.Notify(WhatsChanging.New, mx);
            }
            else if (dobj == commandtostring(eCommands.trpmenue))
            {// open menu for trackpoint info
                // Reopens the same menu in trackpoint mode with the same arguments; the tapped
                // point is resolved again from the mark's hit data.
                await Commands.OpenContextMenu(markex, from, coo, maplayout, measureinfo, true);
            }
            else if (dobj == commandtostring(eCommands.revert))
            {
                if (isrt)
                {
                    (markex as RouteEx).RevertPoints();
                    await MapPage.UpdateRoute(markex, null);
                }
                else if (istr)
                {
                    // Tracks are reversed by the track processor, then saved, redrawn and
                    // announced as a value change. Routes are reversed in memory and rerouted.
                    await LanraVia.Geo.TrackProzessor.RevertTrack(new Selection(markex));
                    await markex.Save(true);
                    await MapPage.UpdateMark(markex, WhatsChanging.Added);
                    LanraVia.Db.DataChangedNotifier.Notify(WhatsChanging.Value, markex);
                }
            }
            else if (dobj == symu)
            {
                UndoEdit.SaveUndoState(markexwithpoints);
                markex.Track.RemovePoint(trp);
                await MapPage.UpdateRoute(markex, null);
            }
            else if (dobj == symrp)
            {
                routeex.DeleteRouteWp(rwp);
                await MapPage.UpdateRoute(routeex, null);
            }
            else if (dobj == symm)
                await Commands.DeleteMark(markex);
            else if (dobj == commandtostring(eCommands.saveasnew))
            {
                // From a trackpoint a new waypoint is built at its coordinate. SetNewWpName names
                // it and returns the next number, which is written back to settings. The menu
                // title with its distance and time is put in front of the waypoint's info. The new
                // mark then replaces markex for the properties page.
                if (istrp)
                {
                    var wp = new Waypoint()
                    {
                        Coordinate = trp.Coordinate,
                    };
                    DefaultStyles.ApplyDefaultStyle(wp);
                    App.Settings.MobNameNextNumber = await DbHelper.SetNewWpName(wp, App.Settings.CursorSaveNewNameMode, App.Settings.MobNameNextNumber, App.Settings.MobNameFormat);
                    wp.Info = title + Environment.NewLine + wp.Info;
                    markex = DbHelper.NewMarkEx(wp, App.AllMyData.ActiveDb, null, null);
                }
                // Clearing the flags turns an internal mark into a normal one before it is shown
                // for saving.
                if (isinternal) markex.Mark.Flags = 0;
                markex.Mark.Visible = true;
                MapPage.TaskSlider.ShowProperties(markex, true);
            }
            else if (dobj == commandtostring(eCommands.addtoroute))
                MapPage.TaskSlider.AddToRoute(markex);
            else if (dobj == commandtostring(eCommands.addrwpfirst) || dobj == commandtostring(eCommands.addrwplast) || dobj == commandtostring(eCommands.insertrwp))
            {
                var mx = markex;
                IMark use_wp = null;
                RouteWaypoint newrwp = new RouteWaypoint() { Name = "p000", Coordinate = coo, Visible = true };
                DefaultStyles.ApplyDefaultStyle(DefaultStyles.StyleTypes.RouteWpStyle, newrwp);
                int where = dobj == commandtostring(eCommands.addrwpfirst) ? 0 : dobj == commandtostring(eCommands.addrwplast) ? 999 : dobj == commandtostring(eCommands.insertrwp) ? seli + 1 : int.MaxValue;
                // Uses the returned waypoint, which is the one in the route, so the drag handler
                // moves the stored instance.
                newrwp = routeex.InsertRouteWp(newrwp, where, true);
                mapcontrol.UpdateMark(routeex, WhatsChanging.Value);

                Action<Coordinate, DragButton.DragButtonStatus> rwp_action = async (Coordinate newcoo, Brinorel.MapEngine.DragButton.DragButtonStatus status) =>
                {
                    if (status == DragButton.DragButtonStatus.OnDrag)
                    {
                        newrwp.Coordinate = newcoo;
                        mapcontrol.UpdateMark(mx, WhatsChanging.Position);
                    }
                    else if (status == DragButton.DragButtonStatus.Finished)
                    {
                        if (use_wp != null) // copy from waypoint
                        {
                            newrwp.Name = use_wp.Name;
                            newrwp.Info = use_wp.Info;
                        }
                        await MapPage.UpdateRoute(routeex, null);
                    }
                };
                mapcontrol.InitDrag(maplayout, coo, rwp_action);
            }
            else if (dobj == commandtostring(eCommands.move))
            {
                markex.Mark.Visible = true; // when move track, it also should be visible ....
                UndoEdit.SaveUndoState(markexwithpoints);
                // The drag starts at the trackpoint in trackpoint mode, otherwise at the mark's
                // own coordinate.
                mapcontrol.InitDrag(maplayout, trp?.Coordinate ?? markex.Coordinate(), move_action);
            }
            else if (dobj == commandtostring(eCommands.googlemaps))
            {
                // Opens the trackpoint's coordinate, or the point mark's coordinate, as a Google
                // Maps link.
                await HelperXF.OpenUrl(GoogleMaps.GetMapsUrlFromPoint(trp?.Coordinate ?? (markex.Mark as IMarkPoint).Coordinate));
            }
            else if (dobj == commandtostring(eCommands.undo))
            {
                // Rolls back the last saved state of the pointed mark, then reroutes it so the map
                // matches.
                markexwithpoints.UndoLast();
                await MapPage.UpdateRoute(markexwithpoints, null);
            }
            else if (dobj == commandtostring(eCommands.measurestart))
            {
                MapPage.SetInfoVisible(false, false, true);
                // For marks that are not single points the coordinate passed to the measurement is
                // null.
                if (measureinfo != null) await measureinfo.Measure((markex.Mark as IMarkPoint)?.Coordinate);
            }
            else if (dobj == commandtostring(eCommands.measurenew))
            {
                measureinfo.NewMeasurement();
            }
            else if (dobj == commandtostring(eCommands.measureadd))
            {
                await measureinfo.Measure((markex.Mark as IMarkPoint)?.Coordinate);
            }
            else if (dobj == smesis)
            {
                MapPage.SetInfoVisible(false, false, false);
                measureinfo.Stop();
            }
        }

        /// <summary>
        /// Deletes a mark after user confirmation and returns true only if it was deleted. The
        /// active navigation route is refused with a message and false. After true the mark's Mark
        /// is null, so callers must not use it again.
        /// </summary>
        public static async Task<bool> DeleteMark(IMarkEx markex)
        {
            if (markex == App.NaviHelper.ActiveRoute)
            {
                HelperXF.Message("Still navigating this route. Please stop Navi first before deleting.", "");
                return false;
            }

            if (await HelperXF.CurrentPage.DisplayAlert("", string.Format(AppResources.MessageDeleteItems, markex.Mark.Name), AppResources.DialogYes, AppResources.DialogCancel))
            {
                // Removal runs in order: take it off the map, delete its files, refresh database
                // lists, and clear the reference last.
                MapPage.RemoveMark(markex, false);
                var df = new DeleteMarkFiles();
                df.DeleteMark(markex);
                await df.DeleteFiles(true, HelperXF.CurrentPage);
                DatabasePage.UpdateListsIfChanges(markex);
                markex.Mark = null;

                return true;
            }
            else return false;
        }

        /// <summary>
        /// Flips visibility, saves it, redraws the mark and notifies listeners with a visibility
        /// change for a single-mark selection.
        /// </summary>
        public static async Task ToggleVisible(IMarkEx markex)
        {
            markex.Mark.Visible = !markex.Mark.Visible;
            await markex.Save(false);
            await MapPage.UpdateMark(markex, WhatsChanging.Added);
            LanraVia.Db.DataChangedNotifier.Notify(WhatsChanging.Visible, new Selection(markex));
        }

        #region  Dialogs mit Quellen und Ziele Update 0.9.4
        public static async Task MapPage__OnMarksClicked(List<IMarkEx> markex, Coordinate coo)
        {
        }

       public static async Task MarkInfoPage__OptionsMenuClicked(IMarkEx markex)
        {
        }
        public static async Task RouteWPsControl_ctor(IMarkEx markex, Action<string> callback = null)
        {
        }
        public static async Task MapPage__CheckPoisAtPoint()
        {
        }
        public static async Task SearchTaskControl__ctor_Filter_Sorting(Button extrabutton = null, Button extrabutton2 = null)
        {
        }
        public static async Task MeasurementDashboard__ShowMenu(IMarkEx markex = null, int segment_index = 0, Action<string> answeraction = null)
        {

        }
        public static async Task NaviInfoDashboard__NaviPopup()
        {

        }
        public static async Task XyDiagramControl__tapX_Tapped(object sender, EventArgs e)
        {

        }

        public static async Task XyDiagramControl__tapY_Tapped(object sender, EventArgs e)
        {

        }
        #endregion

    }
}
