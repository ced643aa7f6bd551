using System;
using System.Linq;
using LanraVia;
using LanraVia.Db;
using LanraVia.Portal;

namespace BelviVo.Oem
{
    /// <summary>
    /// The online content of the edition's maps and POIs database: an online POI layer for each
    /// search portal that offers POI categories with icons.
    /// </summary>
    static class OnlineMapsPoisQv
    {
        /// <summary>
        /// Adds the layers whose portal no map of vm has as its source yet, and names them in
        /// addeditems, one a line. In a database that didn't exist before they are shown at once.
        /// </summary>
        public static void CheckCreateContent(ViewModel vm, bool didntexistbefore, out string addeditems)
        {
            addeditems = string.Empty;
            var sources = vm.GetConenction().Table<MapItem>().ToList().Where(m => !m.Deleted).Select(m => m.Source).ToList();
            foreach (eSearchWhere where in Enum.GetValues(typeof(eSearchWhere)))
            {
                if (sources.Contains(where.ToString()) || !HasPoiCategories(where))
                    continue;
                var layer = new MapItem()
                {
                    Name = where.ToString(),
                    Source = where.ToString(),
                    Visible = didntexistbefore,
                    IdCat = vm.NewItemCategorieId(EnumsConsts.eDatatypes.Map),
                    Created = DateTime.Now,
                    Modified = DateTime.Now
                };
                vm.SaveMap(layer);
                HelperX.AddLine(ref addeditems, layer.Name);
            }
        }

        static bool HasPoiCategories(eSearchWhere where)
        {
            try
            {
                var categories = MultiSearch.CreateServer(new SearchJob(where))?.Categories;
                return categories != null && categories.Any(c => !string.IsNullOrEmpty(c.Icon));
            }
            catch (Exception)
            {
                // a portal that can't be created offers no layer
                return false;
            }
        }
    }
}
