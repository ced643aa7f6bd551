using LanraVia.Db;
using LanraVia.Geo;

namespace LanraVia.Navi
{
  /// <summary>
  /// Holds Navigation information for (future) multiple active routes
  /// </summary>
  public class ActiveNavi
  {
    private AppSettings _settings;
    private ViewModel _viewmodel;

    /// <summary>
    /// Restores the route saved in settings when its ID is positive and the view model still finds
    /// it.
    /// </summary>
    public ActiveNavi(AppSettings settings,ViewModel viewmodel)
    {
      _settings = settings;
      _viewmodel = viewmodel;
      if (_settings.ActiveRouteID>0)
      {
        var route = viewmodel.GetRoute(_settings.ActiveRouteID);
        if (route!=null) {
          ActiveRoute = new RouteEx(route,viewmodel);
        }
      }
    }

    public bool IsNavigating
    {
      get
      {
        // Reads the field so that no empty route gets created. The exact type compare means that a
        // subclass of NaviNone counts as navigating.
        return _activeroute != null && _activeroute.Navi.GetType() != typeof(NaviNone);
      }
    }

    private RouteEx _activeroute;
    /// <summary>
    /// Delete existing active route, set new active route if parameter is not null
    /// </summary>
    public RouteEx ActiveRoute
    {
      get
      {
        // Lazily creates an empty RouteEx, so the getter never returns null.
        if (_activeroute == null) _activeroute = new RouteEx();
        return _activeroute;
      }
      set
      {
        // The previous route, if it has a nonzero ID and is not the route being assigned, is
        // cleared from settings and deleted.
        // Assigning null only does this and leaves nothing active.
        if (_activeroute!=null && _activeroute.Mark.Id != 0 && (value == null || value.Mark.Id != _activeroute.Mark.Id))
        {
          _settings.NaviInfoVisible = false;
          _settings.ActiveRouteID = 0;
          _viewmodel.DeleteRoute(_activeroute.Mark.Id);
        }
        if (value != null)
        {
          // Makes the new route's navi panel the only info panel visible and copies its navigation
          // options.
          _settings.ActiveRouteID = value.Mark.Id;
          _settings.CursorInfoVisible = false;

          _settings.NaviInfoVisible = true;
          _settings.SearchInfoVisible = false;

          _settings.NaviOptions = value.NaviOptions;
        }
        _activeroute = value;
      }
    }

    /// <summary>
    /// The route being planned (calculated from the current position) before it is started.
    /// </summary>
    public RouteEx ActiveRouteInPlaning { get; set; }

    /// <summary>
    /// Starts navigating the route (null stops); original is the mark it leads to, whose name
    /// becomes the route's destination.
    /// </summary>
    public void SetActiveRoute(RouteEx route, IMarkEx original)
    {
      if (route != null && original?.Mark != null)
        route.Destination = original.Mark.Name;
      ActiveRoute = route;
    }
  }

}
