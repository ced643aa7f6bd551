/*
 * Declares what a map control must offer so that database marks can be bound to the map. It has
 * events for mark clicks, engine readiness and view changes made by the user, and access to the
 * layer manager, current view, level, settings and the hosting Xamarin.Forms view. It also has
 * methods to refresh rendering, find and update marks, update routes or tracks asynchronously and
 * start a drag.
 */
using Brinorel.MapEngine.Layer;
using Brinorel.MapEngine.Skia;
using LanraVia;
using LanraVia.Db;
using LanraVia.Geo;
using LanraVia.Maps;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Brinorel.MapEngine
{
    public interface IGestureBubbling
    {
        bool IgnorePanning { get; set; }
    }

    public interface ITheNewMapControl : IMapControlQvm3
    {//definiert, was ich brauche, um meine Datenbank an die Karte zu binden. 
        event MarksClickedDelegate OnMarksClicked;
        event EventHandler OnMapEngineIsReady;
        event EventHandler OnMapViewChangedByUser;

     

        ReportProgressDelegate ReportProgress {get;set;}
        LayerManager LayerManager { get; }
        CurrentView CurrentView { get; set; } 
        void Refresh(RenderLoopFlags mode);

        View UIControl { get; }
        Coordinate Mouse { get; set; }

        int Level { get; set; }
        void SetCenterAndLevel(Coordinate center, int level);
        IMarkEx FindMark(IMarkEx markex);

        AppSettings Settings { get; set; }

        void InitDrag(RelativeLayout layout, Coordinate coo, Action<Coordinate, DragButton.DragButtonStatus> doneaction);

        Task UpdateRouteOrTrack(IMarkEx markex,ReportProgressDelegate progress=null);
        void UpdateMark(IMarkEx markex, WhatsChanging whatschanging);

        bool UwpGesturesPaused { get;set; }

    }

    /// <summary>
    /// Receives the list of hit marks together with the coordinate that was clicked.
    /// </summary>
    public delegate void MarksClickedDelegate(List<IMarkEx> markex, Coordinate coo);
}
