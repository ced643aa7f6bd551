using System;
using System.Collections.Generic;
using LanraVia.Geo;
using LanraVia.Localization;
using LanraVia.Portal;
using LanraVia.Qmv;
using Xunit;

namespace LanraVia.Tests
{
    public class SettingsTests
    {

        [Fact]
        public void SettingsRoundTripThroughTheStore()
        {
            var s = new DictSettings();
            Assert.Equal(4.0f, s.MapZoomlevel);

            s.MapZoomlevel = 12.5f;
            s.WeatherMode = WeatherOnline.eMode.Five_days_at_mapcorsor;
            var center = new Coordinate(48.1, 11.6);
            s.MapCenter = center;

            var again = new DictSettings();
            foreach (var kv in s.Store) again.Store[kv.Key] = kv.Value;
            Assert.Equal(12.5f, again.MapZoomlevel);
            Assert.Equal(WeatherOnline.eMode.Five_days_at_mapcorsor, again.WeatherMode);
            Assert.Equal(center.Latitude, again.MapCenter.Latitude);
        }

        [Fact]
        public void NetDropSettingsKeepOneInstanceAndStoreBothValues()
        {
            var s = new DictSettings();
            var first = s.NetDropSettings;
            Assert.Equal(4444, first.Port);

            s.NetDropSettings = new LanraVia.NetDrop.DropSettings { Listening = true, Port = 5000 };

            Assert.True(first.Listening);
            Assert.Equal(5000, first.Port);
            Assert.Equal(5000, s.Store["netdrop_port"]);
        }

        [Fact]
        public void PersonalDataIsStoredCompressedAndBadDataReadsEmpty()
        {
            var s = new DictSettings();
            s.PersonalData = "{\"User\":\"anna\"}";
            Assert.DoesNotContain(s.Store.Values, v => v as string == "{\"User\":\"anna\"}");
            Assert.Equal("{\"User\":\"anna\"}", s.PersonalData);

            s.Store["PersonalData"] = "not base64!";
            Assert.Equal("", s.PersonalData);
        }

        [Fact]
        public void PoiCategoryLabelIsTheLocalizedEnumText()
        {
            Assert.Equal("Charging stations", new Category(PoiGroup.E_Charging, "amenity=charging_station").Label);
            // A value without a text shows its name with the marker.
            Assert.Equal("UNDEFINED  -", LocalizedStrings.LocalizeEnum(PoiGroup.UNDEFINED));
        }
    }
}
