using LanraVia.Db;
using LanraVia.Geo;
using System.Collections.Generic;

namespace LanraVia.Portal
{
    /// <summary>
    /// The marks found by one or more search jobs, or the error that stopped them.
    /// </summary>
    public class SearchResults
    {
        public List<IMarkEx> Marks { get; set; } = new List<IMarkEx>();
        /// <summary>
        /// Empty or null means no error (a search without hits is not an error).
        /// </summary>
        public string ErrorMessage { get; set; }
        /// <summary>
        /// The address found by a reverse geocoding search.
        /// </summary>
        public Address Address { get; set; }
        public string Suffix { get; set; }
        public bool SearchWasCancelled { get; set; }
        public bool OrderByDist { get; set; }
        public int RadiusMeter { get; set; }
        /// <summary>
        /// The caller's SearchJob.Tag, copied so the result can be matched to its job.
        /// </summary>
        public object Tag { get; set; }

        public bool HasResult => Marks != null && Marks.Count > 0;
        public bool HasError => !string.IsNullOrEmpty(ErrorMessage);
        public bool NoError => !HasError;

        /// <summary>
        /// One line for the status bar: the count found, else the error, else that nothing was found.
        /// </summary>
        public string Status
        {
            get
            {
                if (SearchWasCancelled)
                    return "Search cancelled";
                if (HasResult)
                    return Marks.Count == 1 ? "1 hit" : $"{Marks.Count} hits";
                if (HasError)
                    return ErrorMessage;
                return "Nothing found";
            }
        }

        /// <summary>
        /// Sets each mark's vector from center and orders the marks by that distance, nearest first.
        /// </summary>
        public void SortDistance(Coordinate center)
        {
            if (!HasResult || center == null)
                return;
            foreach (var markex in Marks)
                markex.SetVectorStart(center);
            Marks.Sort((x, y) => (x.Vector?.Distance ?? double.MaxValue).CompareTo(y.Vector?.Distance ?? double.MaxValue));
        }
    }
}
