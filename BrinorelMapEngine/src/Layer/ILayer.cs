/*
 * Defines the contract each map layer meets. A render loop calls ViewHasChanged with the current
 * view and a cancellation token. The layer then prepares a RenderResult and uses IsDirty to say
 * whether it still needs drawing. Marks are added, removed, updated and hit-tested through the
 * same interface. Companion enums set draw order, render grouping, render-loop flags and refresh
 * mode.
 */
using Brinorel.MapEngine.Skia;
using LanraVia;
using LanraVia.Db;
using LanraVia.Geo;
using LanraVia.Maps;
using LanraVia.Maps.Projection;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Brinorel.MapEngine.Layer
{
    public interface ILayer : IDisposable
    {
        /// <summary>
        /// The task result says whether the layer finished its work for this view; PoisLayer
        /// returns false when base handling, loading or cancellation stops it, and otherwise the
        /// inverse of IsDirty.
        /// </summary>
        Task<bool> ViewHasChanged(ITheNewMapControl mapcontrol, CurrentView view,bool wantfullrefresh, CancellationToken cancellationtoken);
        IMapProjection ProjectionMap { get; set; }

        LocationArea LayerExtentsWgs { get; set; }
        LayerRenderGroup RenderGroup { get; set; }
        bool IsVisible { get; set; }
        bool VisibleInCurrentView { get; set; }
        bool IsDirty { get; set; }
        int DrawOrder { get; set; }
        IMarkEx MarkEx { get; set; }
        RenderResult RenderResult { get; set; }

        int BackColor { get; }

        String Status { get; }

        void Add(IMarkEx markex);
        void Remove(IMarkEx markex);
        void Remove(Coordinate coordinate);
        void Update(IMarkEx markex, WhatsChanging whatschanging);



        bool Contains(IMarkEx markex);
        Task FindAt(object parameter, List<IMarkEx> hits);
    }

    /// <summary>
    /// Widely spaced values leave room for layers between the named levels; PoisLayer sets
    /// DrawOrder to 20000, the Pois value.
    /// </summary>
    public enum LayerDrawOrder
    {
        Selected = 1000000,
        Shields = 35000,
        Labels = 30000,
        Pois = 20000,
        Tracks = 11000,
        Lines = 10000,
        Areas = 1000,
        MainLayer = 0
    }

    public enum LayerRenderGroup
    {
        Default = 0,
        Navi = 1,
        Cursor = 2,
        WPs = 3,
        Tracks = 4,
        Routes = 5,
        Internal = 6,
        Pois = 6,
        Maps=7,
        /// <summary>
        /// The plain waypoints: the same group as WPs.
        /// </summary>
        Waypoints = WPs,
        /// <summary>
        /// Internal waypoints; drawn above all groups but Location.
        /// </summary>
        TrackRecord = -1,
        /// <summary>
        /// The own location, drawn last.
        /// </summary>
        Location = -2
    }

    public delegate void OnLayerChangedDelegate();
}

namespace Brinorel.MapEngine
{
    /// <summary>
    /// Each member is a single bit so flags combine by OR; FullRefresh is 1 &lt;&lt; 23, which is
    /// 8388608.
    /// </summary>
    [Flags]
    public enum RenderLoopFlags
    {//Karte muss wissen, dass sich was geändert hat. Aber: Layer müssen es auch wissen.
        None=0,
        Render= 1 << 3,
        LayerDirty= 1 << 5,
        Resize= 1 << 8,
        CamChanged= 1 << 9,
        FullRefresh=1<<(16+7)
}

/// <summary>
/// Implicit values are None = 0, Full = 1 and Auto = 2.
/// </summary>
public enum RefreshMode:int
    {
        None,
        Full,
        Auto
    }
}
