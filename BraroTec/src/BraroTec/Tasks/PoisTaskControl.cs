/*
 * Builds a column of POI selectors from the maps currently loaded as POI layers. All maps whose
 * POI source is a QmvPoiSource share one selector, and every other map gets its own. Refresh
 * clears the column first, so calling it again rebuilds the selectors from the current map state.
 */
using Newtonsoft.Json;
using BraroTec.Helper;
using BraroTec.Maps;
using LanraVia.Db;
using static LanraVia.Db.EnumsConsts;
using LanraVia.Pois;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace BraroTec.Tasks;

public class PoisTaskControl : Frame
{
    private readonly StackLayout _stack;

    public PoisTaskControl()
    {
        _stack = StandardLayouts.StackLayoutColumn();
        Content = _stack;

        Refresh();
    }

    public void Refresh()
    {
        _stack.Children.Clear();

        var maps = MapPage.GetLoadedMarks(eDatatypes.Map, false).Where(m => (m.Mark as MapItem).IsPoiLayer).OfType<MapEx>().ToList();

        // Runs before the split below, which reads each map's PoiSource.
        PoiManager.MakeSurePoiSource(maps);

        var qmvSingles = maps.Where(m => m.PoiSource is QmvPoiSource).ToList();
        if (qmvSingles?.Count > 0)
        {
            var pois = new Main_functions.TaskSlider.PoiSelectControl(qmvSingles);
            _stack.Children.Add(pois);
        }
        foreach (var map in maps.Where(m => !(m.PoiSource is QmvPoiSource)).ToList())
        {
            var control = new Main_functions.TaskSlider.PoiSelectControl(new List<MapEx>() { map });
            _stack.Children.Add(control);
        }
    }
}
