/*
 * Bundles optional XY curve data, its diagram settings and a function that supplies more details.
 */
using LanraVia.Xy;
using System;
using System.Collections.Generic;

namespace LanraVia.Db
{
    public class MoreData
    {
        public List<CurveData> XYData { get; set; }
        public DiagranSettings XYSettings { get; set; }
        public Func<object, object> DetailsMoreDataFunc { get; set; }
    }
}
