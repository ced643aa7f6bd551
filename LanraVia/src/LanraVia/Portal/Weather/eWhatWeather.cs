using System;

namespace LanraVia.Portal.Weather
{
    /// <summary>
    /// What a weather request shows (kept in the weather map's TempFlags): 1 rain layer, 2 wind
    /// layer, the texts, the unit and the provider.
    /// </summary>
    [Flags]
    public enum eWhatWeather
    {
        IconRain = 0x1,
        IconWind = 0x2,
        /// <summary>A wind symbol, turned by the wind direction.</summary>
        Wind = IconWind,
        TextWind = 0x10,
        TextRain = 0x20,
        /// <summary>Wind speed in m/s instead of km/h.</summary>
        UnitMS = 0x40,
        /// <summary>OpenWeatherMap.org.</summary>
        Owm = 0x80,
        /// <summary>Wind shown as arrows resp. wind barbs.</summary>
        Arrows = Wind | 0x100,
        WindBarbs = Wind | 0x200,
        /// <summary>Yr (api.met.no) instead of OpenWeatherMap.</summary>
        Yr = 0x400,
    }

    /// <summary>
    /// The weather widget.
    /// </summary>
    public class WdgtInfo
    {
        [Flags]
        public enum WeatherFlags
        {
            /// <summary>Temperatures shown in the widget; shares the bits of eWhatWeather.</summary>
            Temperatures = 0x1000,
        }
    }
}
