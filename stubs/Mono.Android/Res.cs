// Stands in for Mono.Android's Android.Content.Res: Resources with their Configuration and DisplayMetrics.
using Android.Util;

namespace Android.Content.Res
{
    public class Configuration
    {
        public Configuration()
        {
            SetToDefaults();
        }

        public Configuration(Configuration o)
        {
            FontScale = o.FontScale;
        }

        public float FontScale { get; set; }

        public void SetToDefaults()
        {
            FontScale = 1;
        }
    }

    public class Resources
    {
        public Resources(Configuration configuration, DisplayMetrics metrics)
        {
            Configuration = configuration;
            DisplayMetrics = metrics;
        }

        public Configuration Configuration { get; private set; }

        public DisplayMetrics DisplayMetrics { get; private set; }

        public void UpdateConfiguration(Configuration config, DisplayMetrics metrics)
        {
            // This stores the given object itself, even a null one. Android copies its values into
            // its own Configuration and skips a null one.
            Configuration = config;
            if (metrics != null)
                DisplayMetrics = metrics;
        }
    }
}
