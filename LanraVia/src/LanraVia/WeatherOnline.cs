/*
 * Fetches weather forecasts for a coordinate from the OpenWeatherMap XML API and formats them as
 * text. The instance GetWeather passes its Mode to the static GetWeather, which picks an endpoint,
 * downloads the XML and hands it to Parse. The result is then copied into the portal's
 * RequestedWeather type. Parse turns each time element into a Forecast of display-ready strings,
 * and Forecast.ToString renders one forecast as up to three lines. A failed request comes back as
 * a Weather whose error is set and whose forecasts list is empty.
 */
using LanraVia.Geo;
using LanraVia.Localization;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Linq;
using System;
using System.Text;


namespace LanraVia
{
  /// <summary>
  /// Provider of weather informations
  /// </summary>
  public class WeatherOnline
  {
    public class OpenWeathermapOrg : Portal.Weather.IWeather
    {
      /// <summary>The mode GetWeather(location) asks for.</summary>
      public eMode Mode { get; set; }

      public string Description => "OpenWeatherMap.org";

      /// <summary>
      /// The weather at location in Mode, as the weather tabs list it.
      /// </summary>
      public async Task<Portal.Weather.RequestedWeather> GetWeather(Coordinate location)
      {
        // The forecasts projection also works on failure, because the Weather constructor always
        // creates an empty list.
        var w = await GetWeather(location, Mode);
        return new Portal.Weather.RequestedWeather
        {
          ok = w.ok, place = w.place, datum = w.datum, error = w.error, location = w.location,
          forecasts = w.forecasts.Select(f => new Portal.Weather.RequestedWeather.Forecast
          {
            condition = f.condition, humidity = f.humidity, icon = f.icon, iconname = f.iconname, wind = f.wind, datetime = f.datetime,
            hourly = f.hourly, temp_low = f.temp_low, temp_high = f.temp_high, press = f.press, rain = f.rain
          }).ToList()
        };
      }

      public static async Task<Weather> GetWeather(Coordinate location, eMode mode)
      {
        string uri_base = "";
        // The five-day modes use the daily endpoint and the today modes use the forecast endpoint,
        // both with cnt=5. The else branch is reached only by a value outside the four named eMode
        // members.
        if (mode == eMode.Five_days_at_mapcorsor || mode == eMode.Five_days_at_my_location)
        {
          uri_base = string.Format(@"http://api.openweathermap.org/data/2.5/forecast/daily?lat={0}&lon={1}&cnt=5&units=metric&mode=xml&APPID={2}",
            Units.FormatDouble5US(location.Latitude), Units.FormatDouble5US(location.Longitude), APPID);
        }
        else if (mode == eMode.Today_at_mapcursor || mode == eMode.Today_at_my_location)
        {
          uri_base = string.Format(@"http://api.openweathermap.org/data/2.5/forecast?lat={0}&lon={1}&cnt=5&units=metric&mode=xml&APPID={2}",
    Units.FormatDouble5US(location.Latitude), Units.FormatDouble5US(location.Longitude), APPID);
        }
        else return new Weather() { error = "unknown mode " + mode.ToString() };

        // Only the exact language "de" adds a language parameter; any other language leaves the
        // service's default.
        if (AppResources.ResourceLanguage == "de")
          uri_base += "&lang=de";

        
        // If the download fails or yields no XML, the returned Weather carries the error message
        // and has no location.
        var result=await HelperWeb.DownloadAsyncResult( uri_base, HelperWeb.eWhat.xml);
        if (result.IsOk && result.ResultAsXml != null)
        {
          var ret = Parse(result.ResultAsXml);
          ret.location = location;
          return ret;
        }
        else return new Weather() { error = result.ErrorMessage };
      }
      /// <summary>
      /// Time names are qualified with the document's default namespace, so a namespaced response
      /// still matches.
      /// </summary>
      static Weather Parse(XElement allData)
      {
        XNamespace xn = allData.GetDefaultNamespace();

        var elements =
          from e in allData.DescendantsAndSelf()
          select new
          {
            Forecasts = e.Descendants(xn + "time")
          };

        Weather result = new Weather { };

        // DescendantsAndSelf starts with the root, so FirstOrDefault picks the root's entry and
        // the loop covers every time element in the document.
        foreach (var element in elements.FirstOrDefault().Forecasts)
        {
          var fc = new Weather.Forecast { };
          fc.datetime = GetAttributeValue(element, "day");
          // Daily entries carry "day". Otherwise "from" is used and the entry is marked hourly. A
          // missing attribute yields an empty string, not null.
          if (string.IsNullOrEmpty(fc.datetime))
          {
            fc.datetime = GetAttributeValue(element, "from");
            if (!string.IsNullOrEmpty(fc.datetime)) fc.hourly = true;
          }
          var windspd = (string)null;
          var windcode = (string)null;
          foreach (var attr in element.Elements())
          {
            var name = attr.Name.LocalName;
            switch (name)
            {
              case "symbol":
                var icon = GetAttributeValue(attr, "var");
                if (!string.IsNullOrEmpty(icon)) fc.iconname = @"http://openweathermap.org/img/w/" + icon.Trim() + ".png";
                fc.condition = GetAttributeValue(attr, "name");
                break;
              case "precipitation":
                var p = GetAttributeValue(attr, "value");
                if (string.IsNullOrEmpty(p))
                  break; //leave empty
                // Values are cut at the dot, so a precipitation of "2.5" shows as "2mm".
                fc.rain = p + "mm";
                break;
              case "windDirection":
                windcode = GetAttributeValue(attr, "code");
                // Compass letters become German, e.g. "ENE" becomes "ONO". This is safe because
                // GetAttributeValue never returns null.
                if (HelperX.IsGerman) windcode = windcode.Replace("E", "O");
                break;
              case "windSpeed":
                windspd = GetAttributeValue(attr, "name");
                if (HelperX.IsGerman) windspd = ToGerman(windspd);
                break;
              case "temperature":
                fc.temp_low = GetAttributeValue(attr, "min");
                fc.temp_high = GetAttributeValue(attr, "max");
                break;
              case "pressure":
                fc.press = GetAttributeValue(attr, "value") + GetAttributeValue(attr, "unit");
                break;
              case "humidity":
                fc.humidity = GetAttributeValue(attr, "value") + GetAttributeValue(attr, "unit");
                break;
              case "clouds":
                break;
            }
          }
          // Wind is set only when both parts are present, e.g. "Gentle Breeze SW".
          if (!(string.IsNullOrEmpty(windspd) || string.IsNullOrEmpty(windcode))) fc.wind = windspd + " " + windcode;
          result.forecasts.Add(fc);
        }
        return result;
      }
      /// <summary>
      /// Returns "" when the attribute is absent. Otherwise it returns the text before the first
      /// dot, e.g. "1013.25" gives "1013", while ".5" stays whole because the dot is at position 0.
      /// </summary>
      static string GetAttributeValue(XElement xe, string attribute)
      {
        string ret = null;
        try
        {
          ret = "";
          var f = xe.Attribute(attribute);
          if (f != null)
          {
            var v = f.Value;
            var pos = v.IndexOf(".");
            if (pos > 0) return v.Substring(0, pos); else return v;
          }
        }
        catch (Exception) { }
        return ret;
      }

      /// <summary>
      /// Matching is exact and case-sensitive, and unmatched names come back unchanged.
      /// </summary>
      static string ToGerman(string w)
      {
        switch (w)
        {
          case "Setting": return "Einstellung";
          case "Calm": return "Windstille";
          case "Light breeze": return "leichte Brise";
          case "Gentle Breeze": return "schwache Brise";
          case "Moderate breeze": return "mäßige Brise";
          case "Fresh Breeze": return "frische Brise";
          case "Strong breeze": return "Starke Brise";
          case "High wind, near gale": return "starker Wind";
          case "Gale": return "Sturm";
          case "Severe Gale": return "schwerer Sturm";
          case "Storm": return "Sturm";
          case "Violent Storm": return "gewaltiger Sturm";
          case "Hurricane": return "Hurrikan";
        }
        return w;
      }
    }

    public enum eMode { Today_at_my_location = 0, Five_days_at_my_location = 1, Today_at_mapcursor = 2, Five_days_at_mapcorsor = 3 };

    public class Weather
    {
      public bool ok;
      public string place;
      public string datum;
      public string error;
      public Coordinate location = null;

      public class Forecast
      {
        public string condition, humidity;
        public byte[] icon;
        public string iconname;
        public string wind;
        public string datetime;
        public bool hourly = false;
        public string temp_low, temp_high , press , rain;

        public string Full { get { return ToString(); } }

        public string ImageUrl { get { return iconname; } }
        public override string ToString()
        {
          string ret = string.Empty;
          if (!string.IsNullOrEmpty(this.datetime))
          {
            DateTime dt; dt = DateTime.MinValue;
            if (DateTime.TryParse(this.datetime, out dt))
            {
              // The day difference is truncated toward zero, e.g. tomorrow at 18:00 gives 1.75,
              // which becomes 1 and shows the tomorrow label. Any time earlier today gives 0.
              var diff = (dt - DateTime.Today).TotalDays;
              switch ((int)diff)
              {
                case 0: ret = AppResources.TextToday + ", " + dt.ToString("dddd"); break;
                case 1: ret = AppResources.TextTomorrow + ", " + dt.ToString("dddd"); break;
                default: ret = dt.ToString("dddd, dd. MMM"); break;
              }
              // Hourly entries append only the hour with minutes fixed at ":00".
              if (hourly)
              {
                ret = ret + ", " + dt.Hour.ToString("00") + ":00";
              }
            }
            else
            {
              // An unparsable date is shown as received.
              ret = datetime;
            }
            ret += "\n";
          }
          // Temperatures "12" and "18", pressure "1013hPa" and humidity "80%" render as "12/18°C,
          // 1013hPa, 80%". The last line joins rain and condition and adds wind after a comma only
          // when wind is set.
          return ret +
            temp_low + "/" + temp_high + "°C, " + press + ", " + humidity + "\n" +
           (rain + " " + condition).Trim() + (string.IsNullOrEmpty(wind) ? "" : ", " + wind);
        }
      }
      public Weather()
      {
        forecasts = new List<Forecast>();
      }
      public List<Forecast> forecasts;
      public override string ToString()
      {
        StringBuilder sb = new StringBuilder();
        // Each forecast ends with its own line break, so forecasts are separated by blank lines.
        foreach (Forecast w in forecasts)
          sb.AppendLine(w.ToString());
        return sb.ToString();
      }
    }
    #region HTTP_HELPER
    const string APPID = "YOUR_OPENWEATHERMAP_APPID";
    #endregion
  }
}
