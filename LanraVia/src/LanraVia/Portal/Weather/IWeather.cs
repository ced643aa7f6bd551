using LanraVia.Geo;
using System.Threading.Tasks;

namespace LanraVia.Portal.Weather
{
    /// <summary>
    /// A service giving the weather (or tides) at a location as a list of forecasts; failures
    /// come back in RequestedWeather.error.
    /// </summary>
    public interface IWeather
    {
        string Description { get; }
        Task<RequestedWeather> GetWeather(Coordinate location);
    }
}
