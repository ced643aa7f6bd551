/*
 * Flags and forecast hour that OpenWeather.Search reads from a job's Tag.
 */
namespace LanraVia.Portal.Weather
{
    public class Parameter
    {
        public eWhatWeather What { get; set; }
        public int Hour { get; set; }
    }
}
