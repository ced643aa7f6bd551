using System.Collections.Generic;
using System.Threading.Tasks;

namespace LanraVia.Portal
{
    /// <summary>
    /// An online search service (geocoder, POI or tour portal, weather, traffic). Categories and
    /// Categories2 (titled Label2) are the choices offered for SearchJob.Key and Key2.
    /// </summary>
    public interface IOnlinePortal
    {
        string Description { get; }
        List<Category> Categories { get; }
        List<Category> Categories2 { get; }
        string Label2 { get; }
        Task<SearchResults> Search(SearchJob thissearch);
    }
}
