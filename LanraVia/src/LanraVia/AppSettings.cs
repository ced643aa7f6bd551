/*
 * Maps each named setting to a string key and a typed default, and turns every property read or
 * write into calls on the abstract GetValueOrDefault or AddOrUpdateValue overloads. The compiler
 * picks the overload from the static type of the default or value passed, so each key must be read
 * and written with one type. Enums travel as int, UserStyles as JSON and PersonalData as zipped
 * Base64. A few properties add rules: share intervals of 30 or less are not written,
 * DefaultWeatherFlags drops a bit on read, and the ZallaViaUser getter can write while reading.
 */
using System;
using System.Collections.Generic;
using static LanraVia.Db.Sorting;
using static LanraVia.WeatherOnline;
using LanraVia.Db.Style;
using LanraVia.Declares;
using LanraVia.Declares.RoutingCommon;
using LanraVia.Geo;
using static LanraVia.Geo.Units;
using LanraVia.NetDrop;
using LanraVia.Portal;
using LanraVia.Portal.Weather;
using LanraVia.User;
using LanraVia.Declares.Clouds;
using LanraVia.Db;
using LanraVia.Declares.Map;
using LanraVia.Declares.CompassControl;
using LanraVia.Navi.Profiles;
using LanraVia.Crypt.Zip;
using Newtonsoft.Json;

namespace LanraVia
{
    /// <summary>
    /// Abstract settings store. A platform subclass supplies the key-value storage through the
    /// AddOrUpdateValue and GetValueOrDefault overloads. Every property reads from or writes to
    /// that store on each access; nothing is cached here except the NetDrop object. The key strings
    /// are what identify stored values, so renaming a key makes existing installs fall back to the
    /// default.
    /// </summary>
    public abstract class AppSettings
    {
        /// <summary>
        /// Protected, so only a subclass can be created. The field initialisers for the Coordinate,
        /// DateTime and export defaults and for the NetDrop object run before this empty body.
        /// </summary>
        protected AppSettings()
        {
        }
        #region Private keys, names and defaults
        /// <summary>
        /// The store only sees the string literal, never the constant's name, and the two do not
        /// always match: DashShowMobButtonKeyName holds "DashMobButton", and
        /// MapSettingColormodeDarkKeyName holds "MapSettingsColormodeDark". Search by the literal
        /// when looking for stored data.
        /// </summary>
        private const string InfoInRecordlistKeyName = "InfoInRecordlistSetting";
        private const bool InfoInRecordlistDefault = true;

        private const string LightThemeKeyName = "LightThemeSetting";
        private const bool LightThemeDefault = true;

        private const string NoPowerSaveKeyName = "NoPowerSaveSetting";
        private const bool NoPowerSaveDefault = true;

        private const string MapZoomlevelKeyName = "MapZoomlevel";
        /// <summary>
        /// Declared float, so MapZoomlevel goes through the float overloads on both read and write.
        /// </summary>
        private const float MapZoomlevelDefault = 4.0f;

        private const string GlobalMapKeyName = "GlobalMap";
        /// <summary>
        /// An empty default means a key that was never stored reads back as "", so callers can test
        /// it with string.IsNullOrEmpty rather than for null.
        /// </summary>
        private const string GlobalMapDefault = "";

        private const string MapCenterKeyName = "MapCenter";
        /// <summary>
        /// This is a field, not a const, because a Coordinate cannot be a compile-time constant.
        /// The same applies to the other Coordinate and DateTime defaults.
        /// </summary>
        private Coordinate MapCenterDefault = new Coordinate(50.0, 11.0);

        private const string CursorLocationKeyName = "CursorLocation";
        /// <summary>
        /// An unset cursor location reads back as Coordinate.Empty, not as the map-centre default
        /// above.
        /// </summary>
        private Coordinate CursorLocationDefault = Coordinate.Empty;

        private const string MyLastLocationKeyName = "MyLastLocation";
        /// <summary>
        /// Also Coordinate.Empty until a position has been written, so a fresh install has no last
        /// location.
        /// </summary>
        private Coordinate MyLastLocationDefault = Coordinate.Empty;

        /// <summary>
        /// Public and mutable. Changing it alters what GpsActive returns on every install that has
        /// never stored a value.
        /// </summary>
        public static bool GpsActiveDefault = true;
        /// <summary>
        /// This key is paired with the public static GpsActiveDefault rather than a private
        /// constant. The getter reads that field on every call.
        /// </summary>
        private const string GpsActiveKeyName = "GpsActive";
        /// <summary>
        /// Public and mutable, like GpsActiveDefault. Changing it affects the read value only while
        /// no value has been stored.
        /// </summary>
        public static bool GpsNewTracklogEachDayDefault = true;
        private const string GpsNewTracklogEachDayKeyName = "GpsNewTracklogEachDay";

        private const string TileDownloadNeedWifiKeyName = "TileDownloadNeedWifi";
        private const bool TileDownloadNeedWifiDefault = false;

        private const string MapSettingQmvLineinfoKeyName = "MapSettingQmvLineinfo";
        private const bool MapSettingQmvLineinfoDefault = true;

        private const string MapSettingDebugInfoKeyName = "MapSettingDebugInfo";
        private const bool MapSettingDebugInfoDefault = false;

        private const string MapSettingCenterLocationKeyName = "MapSettingCenterLocation";
        private const bool MapSettingCenterLocationDefault = true;

        private const string AllowGpsBackgroundKeyName = "AllowGpsBackground";
        private const bool AllowGpsBackgroundDefault = false;

        private const string LastBottomMenuKeyName = "LastBottomMenu";
        private const string LastBottomMenuDefault = "";

        private const string TracklogActiveKeyName = "TracklogActive";
        private const bool TracklogActiveDefault = true;

        private const string MapCartographicModeKeyName = "MapCartographicMode";
        /// <summary>
        /// An enum constant. The property casts it to int before passing it on, because no overload
        /// takes an enum.
        /// </summary>
        private const Declares.Map.eMapMode MapCartographicModeDefault = Declares.Map.eMapMode.Road;

        /// <summary>
        /// The stored string has an extra "s" ("MapSettings...") that the constant and property
        /// names lack.
        /// </summary>
        private const string MapSettingColormodeDarkKeyName = "MapSettingsColormodeDark";
        private const bool MapSettingColormodeDarkDefault = false;

        private const string MapSettingsCursorAddressKeyName = "MapSettingsCursorAddress";
        private const bool MapSettingsCursorAddressDefault = true;

        private const string MapSettingsCursorElevationKeyName = "MapSettingsCursorElevation";
        private const bool MapSettingsCursorElevationDefault = true;

        private const string MapSettingsDisplayCenterCoordsKeyName = "MapSettingsDisplayCenterCoords";
        private const bool MapSettingsDisplayCenterCoordsDefault = false;

        private const string MapDisplayLandmarksKeyName = "MapDisplayLandmarks";
        private const bool MapDisplayLandmarksDefault = false;

        private const string MapDisplayTrafficKeyName = "MapDisplayTraffic";
        private const bool MapDisplayTrafficDefault = false;

        private const string MapDisplayPedestrianKeyName = "MapDisplayPedestrian";
        private const bool MapDisplayPedestrianDefault = false;
        
        private const string MapSettingPitch60KeyName = "MapSettingPitch60";
        private const bool MapSettingPitch60Default = false;
        
        private const string MapSettingHeadingUpKeyName = "MapSettingHeadingUp";
        private const bool MapSettingHeadingUpDefault = false;
        
        private const string MapSettingAutohideButtonsKeyName = "MapSettingAutohideButtons";
        private const bool MapSettingAutohideButtonsDefault = true;
        
        private const string MapSettingAnimationKeyName = "MapSettingAnimation";
        private const bool MapSettingAnimationDefault = true;

        private const string MapSettingZoomCentersCursorKeyName = "MapSettingZoomCentersCursor";
        private const bool MapSettingZoomCentersCursorDefault = true;

        private const string AllowLocationKeyName = "AllowLocation";
        private const bool AllowLocationDefault = false;

        private const string DebugMockLocationsKeyName = "DebugMockLocations";
        private const bool DebugMockLocationsDefault = false;

        private const string MapChooserBingKeyName = "MapChooserBing";
        private const bool MapChooserBingDefault = true;

        private const string MapChooserOverlayKeyName = "MapChooserOverlay";
        private const bool MapChooserOverlayDefault = true;

        private const string MapOverlayUrlKeyName = "MapOverlayUrl";
        private const string MapOverlayUrlDefault = "";

        private const string SaveWpGetAddressKeyName = "SaveWpGetAddress";
        private const bool SaveWpGetAddressDefault = true;

        private const string SaveWpCursorKeyName = "SaveWpCursor";
        private const bool SaveWpCursorDefault = true;

        private const string StatusBarVisibleKeyName = "StatusBarVisible";
        private const bool StatusBarVisibleDefault = true;

        private const string CursorInfoVisibleKeyName = "CursorInfoVisible";
        private const bool CursorInfoVisibleDefault = true;

        private const string NaviInfoVisibleKeyName = "NaviInfoVisible";
        private const bool NaviInfoVisibleDefault = false;

        private const string SearchInfoVisibleKeyName = "SearchInfoVisible";
        private const bool SearchInfoVisibleDefault = false;

        private const string SearchLastKeyName = "SearchLast";
        private const string SearchLastDefault = "";

        private const string LastImportPathKeyName = "LastImportPath";
        private const string LastImportPathDefault = "";
        
        private const string UILanguageKeyName = "UILanguage";
        private const string UILanguageDefault = "";
        
        private const string ActiveDatabaseNameKeyName = "ActiveDatabaseName";
        private const string ActiveDatabaseNameDefault = "";

        private const string UserIdKeyName = "UserId";
        private const string UserIdDefault = "";

        private const string QmzKeyKeyName = "QmzKey";
        private const string QmzKeyDefault = "";

        private const string ShareMyLocationKeyName = "ShareMyLocation";
        private const bool ShareMyLocationDefault = false;
        
        private const string ShareIntervallSecondsKeyName = "ShareIntervallSeconds";
        /// <summary>
        /// This default lies above the setter's floor of 30, so it could be written back through
        /// the setter.
        /// </summary>
        private const int ShareIntervallSecondsDefault = 60;

        private const string SharedIntervallSecondsKeyName = "SharedIntervallSeconds";
        private const int SharedIntervallSecondsDefault = 30;
        
        private const string WebMapRefreshMinutesKeyName = "WebMapRefreshMinutes";
        private const int WebMapRefreshMinutesDefault = 30;
        
        private const string AutoCenterLocationSecondsKeyName = "AutoCenterLocationSeconds";
        private const int AutoCenterLocationSecondsDefault = 20;

        private const string NaviInfoSizeFactorKeyName = "NaviInfoSizeFactor";
        private const float NaviInfoSizeFactorDefault = 1.0f;
        
        private const string NaviMyLocationSymbolKeyName = "NaviMyLocationSymbol";
        private const string NaviMyLocationSymbolDefault = "arrow_tip_orange";
        
        private const string NaviShowFullInstructionsKeyName = "NaviShowFullInstructions";
        private const bool NaviShowFullInstructionsDefault = false;

        private const string NaviShowTripKeyName = "NaviShowTrip";
        private const bool NaviShowTripDefault = false;

        private const string NaviShowTotaldistKeyName = "NaviShowTotaldist";
        private const bool NaviShowTotaldistDefault = true;

        private const string NaviShowManoeverKeyName = "NaviShowManoever";
        private const bool NaviShowManoeverDefault = true;

        /// <summary>
        /// This key starts with a space. Stored values sit under that exact string, so trimming it
        /// would make every existing value read back as the default.
        /// </summary>
        private const string AutoCenterLocationKeyName = " AutoCenterLocation";
        private const bool AutoCenterLocationDefault = true;

        private const string ShareMyIDKeyName = "ShareMyID";
        /// <summary>
        /// Unlike the other share strings this default is not empty, so ShareMyID reads "Me" until
        /// something else is stored.
        /// </summary>
        private const string ShareMyIDDefault = "Me";

        private const string SharedKeysKeyName = "SharedKeys";
        private const string SharedKeysDefault = "";

        private const string ShareMyKeyKeyName = "ShareMyKey";
        private const string ShareMyKeyDefault = "";

        private const string ShareMyUIDKeyName = "ShareMyUID";
        private const string ShareMyUIDDefault = "";

        /// <summary>
        /// This key also starts with a space and has to stay byte-for-byte the same to find values
        /// already stored.
        /// </summary>
        private const string ShareOnlyOnNewPositionKeyName = " ShareOnlyOnNewPosition";
        private const bool ShareOnlyOnNewPositionDefault = true;

        private const string ShareMessageKeyName = "ShareMessage";
        private const string ShareMessageDefault = "";

        private const string SendEmailAddressKeyName = "SendEmailAddress";
        private const string SendEmailAddressDefault = "";

        private const string SendSMSNumberKeyName = "SendSMSNumber";
        private const string SendSMSNumberDefault = "";
  
        private const string TracklogResolutionKeyName = "TracklogResolution";
        private const int TracklogResolutionDefault = 50;

        private const string LiveCurrentCloudKeyName = "LiveCurrentCloud";
        /// <summary>
        /// Like the other enum defaults, it is cast to int before it reaches the store.
        /// </summary>
        private const eClouds LiveCurrentCloudDefault = eClouds.Skydrive;
        
        /// <summary>
        /// There is no default constant here, because the NaviOptions getter works out a
        /// platform-dependent default itself.
        /// </summary>
        private const string NaviOptionsKeyName = "NaviOptions";

        private const string ExportFlagsKeyName = "ExportFlags";
        /// <summary>
        /// These three export defaults are instance fields rather than constants, so they get their
        /// values when the object is constructed, along with the Coordinate and DateTime defaults.
        /// </summary>
        private int ExportFlagsDefault = 33;

        private const string ExportDestKeyName = "ExportDest";
        private int ExportDestDefault = 0;

        private const string ExportFormatKeyName = "ExportFormat";
        private int ExportFormatDefault = 0;

        private const string AstroCenterKeyName = "AstroCenter";
        private const int AstroCenterDefault = 0;

        private const string FindDbFilterKeyName = "FindDbFilter";
        private const eSearchInWhichDbs FindDbFilterDefault = eSearchInWhichDbs.All;

        private const string FindDbFilterMappageKeyName = "FindDbFilterMappage";
        private const eSearchInWhichDbsMappage FindDbFilterMappageDefault = eSearchInWhichDbsMappage.All;

        private const string FindSearchTabKeyName = "FindSearchTab";
        private const int FindSearchTabDefault = 0;

        private const string FindRegionFilterKeyName = "FindRegionFilter";
        private const eSearchRegion FindRegionFilterDefault = eSearchRegion.World;

        private const string FindRegionFilterMapKeyName = "FindRegionFilterMap";
        private const eSearchRegion FindRegionFilterMapDefault = eSearchRegion.CurrentMapDetail;

        private const string FindEasyroutesAbosKeyName = "FindEasyroutesAbos";
        private const string FindEasyroutesAbosDefault = "";

        /// <summary>
        /// There is no default constant here; the ZallaViaUser getter passes string.Empty directly.
        /// </summary>
        private const string ZallaViaUserKeyName = "ZallaViaUser";

        private const string SDCardIDKeyName = "SDCardID";
        private const string SDCardIDDefault = "";

        private const string RoutingFileLocalKeyName = "RoutingFileLocal";
        private const string RoutingFileLocalDefault = "";

        private const string RoutingExternalFilesKeyName = "RoutingExternalFiles";
        private const string RoutingExternalFilesDefault = "";

        private const string RouteOptionsKeyName = "RouteOptions";
        private const int RouteOptionsDefault = 0;

        private const string ShareLastReportKeyName = "ShareLastReport";
        private DateTime ShareLastReportDefault = new DateTime(2000, 1, 1);

        private const string UpdateLastCheckKeyName = "UpdateLastCheck";
        private DateTime UpdateLastCheckDefault = new DateTime(2000, 1, 1);

        private const string UpdateAutoCheckKeyName = "UpdateAutoCheck";
        private const bool UpdateAutoCheckDefault = true;

        private const string RouteListCollapsedKeyName = "RouteListCollapsed";
        private const bool RouteListCollapsedDefault = true;

        private const string MapSettingCompassKeyName = "MapSettingCompass";
        private const bool MapSettingCompassDefault = false;

        private const string CompassModeKeyName = "CompassMode";
        private const eCompassMode CompassModeDefault = eCompassMode.Magnetic;

        private const string NaviAutoRecalcKeyName = "NaviAutoRecalc";
        private const bool NaviAutoRecalcDefault = true;

        private const string NaviVoiceKeyName = "NaviVoice";
        private const bool NaviVoiceDefault = true;

        private const string NaviVoiceGenderKeyName = "NaviVoiceGender";
        private const int NaviVoiceGenderDefault = 1;

        private const string MobNameModeKeyName = "MobNameMode";
        private const int MobNameModeDefault = 0;

        private const string CursorSaveNewNameModeKeyName = "CursorSaveNewNameMode";
        private const int CursorSaveNewNameModeDefault = 2;

        private const string MobNameFormatKeyName = "MobNameFormat";
        /// <summary>
        /// This default is the format string used for the next number in new names.
        /// </summary>
        private const string MobNameFormatDefault = "000";

        private const string MobNameNextNumberKeyName = "MobNameNextNumber";
        private const int MobNameNextNumberDefault = 1;

        private const string LocalFolderTokenKeyName = "LocalFolderToken";
        private const string LocalFolderTokenDefault = "";

        private const string CoordinatesystemKeyName = "Coordinatesystem";
        private const eCoordinatesystem CoordinatesystemDefault = eCoordinatesystem.CSWGS84dgm;

        private const string UnitsKeyName = "Units";
        private const eUnits UnitsDefault = eUnits.meter_kilometer;

        private const string WeatherModeKeyName = "WeatherMode";
        private const eMode WeatherModeDefault = eMode.Today_at_my_location;

        private const string Check1AdOvKeyName = "Check1AdOv";
        private const bool Check1AdOvDefault = false;

        private const string GpsPageLastPivotKeyName = "GpsPageLastPivot";
        private const int GpsPageLastPivotDefault = 0;

        private const string FindPageLastPivotKeyName = "FindPageLastPivot";
        private const int FindPageLastPivotDefault = 0;

        private const string LivePageLastPivotKeyName = "LivePageLastPivot";
        private const int LivePageLastPivotDefault = 0;

        private const string OnlineSearchPortalServerKeyName = "OnlineSearchPortalServer";
        private const int OnlineSearchPortalServerDefault = 0;

        private const string OnlineSearchPortalCategoriesKeyName = "OnlineSearchPortalCategories";
        /// <summary>
        /// The default has fourteen semicolons, which gives fifteen empty fields when split on ';'.
        /// Code that splits this value depends on that field count.
        /// </summary>
        private const string OnlineSearchPortalCategoriesDefault = ";;;;;;;;;;;;;;";

        private const string QvDownloadServerNameKeyName = "QvDownloadServerName";
        private const string QvDownloadServerNameDefault = "";

        private const string CreateDefaultDbsKeyName = "CreateDefaultDbs";
        private const bool CreateDefaultDbsDefault = true;

        private const string AndroidUseExternalForDownloadsKeyName = "AndroidUseExternalForDownloads";
        private const bool AndroidUseExternalForDownloadsDefault = false;

        private const string CurrentRoadbookKeyName = "CurrentRoadbook";
        private const string CurrentRoadbookDefault = "";

        private const string SearchDbFlagsKeyName = "SearchDbFlags";
        /// <summary>
        /// The default sets only the Name flag. Other eSearchDbFieldsFlags bits can be OR-ed in,
        /// and the whole combination is stored as one int.
        /// </summary>
        private const eSearchDbFieldsFlags SearchDbFlagsDefault = eSearchDbFieldsFlags.Name;

        private const string FindRadiusKeyName = "FindRadius";
        private const int FindRadiusDefault = 50000;

        private const string OnlineSearchPortalPhraseKeyName = "OnlineSearchPortalPhrase";
        private const string OnlineSearchPortalPhraseDefault = "";

        private const string TableOrderByKeyName = "TableOrderBy";
        private const Mode TableOrderByDefault = Mode.None;

        private const string ActiveRouteIDKeyName = "ActiveRouteID";
        private const int ActiveRouteIDDefault = 0;

        private const string ActiveRouteHideUIDKeyName = "ActiveRouteHideUID";
        private const string ActiveRouteHideUIDDefault = "";

        private const string SketchColorKeyName = "SketchColor";
        /// <summary>
        /// The unchecked cast is needed because 0xFF000000 is larger than int.MaxValue. The stored
        /// default is therefore the negative number -16777216.
        /// </summary>
        private const int SketchColorDefault = unchecked((int) 0xFF000000);

        private const string CacheFillZminKeyName = "CacheFillZmin";
        /// <summary>
        /// Together with CacheFillZmaxDefault this gives a zoom range of 5 to 10. Neither setter
        /// checks the other value, so a stored minimum above the stored maximum is accepted as
        /// written.
        /// </summary>
        private const int CacheFillZminDefault = 5;

        private const string CacheFillZmaxKeyName = "CacheFillZmax";
        private const int CacheFillZmaxDefault = 10;

        private const string CacheFillRadiusKeyName = "CacheFillRadius";
        private const int CacheFillRadiusDefault = 1000;

        private const string CacheFillModeKeyName = "CacheFillMode";
        private const int CacheFillModeDefault = 1;

        private const string MapScaleFactorFKeyName = "MapScaleFactorF";
        /// <summary>
        /// Both scale factors are floats: MapScaleFactorF starts at 2 and MarkScaleFactorF at 1.
        /// Neither setter limits the range, so zero or negative factors are stored as given.
        /// </summary>
        private const float MapScaleFactorFDefault = 2f;

        private const string MarkScaleFactorFKeyName = "MarkScaleFactorF";
        private const float MarkScaleFactorFDefault = 1f;

        private const string TorchBrightnessPercentKeyName = "TorchBrightnessPercent";
        /// <summary>
        /// Declared float although it holds a percentage, so it is read and written through the
        /// float overloads. The default is 100.
        /// </summary>
        private const float TorchBrightnessPercentDefault = 100f;

        private const string AutoZoomFactorKeyName = "AutoZoomFactor";
        private const int AutoZoomFactorDefault = 1;

        /// <summary>
        /// There is no default constant; the UserStyles getter reads with string.Empty and turns
        /// that into null.
        /// </summary>
        private const string UserStylesKeyName = "UserStyles";

        private const string DefaultStyleNewWaypointsKeyName = "DefaultStyleNewWaypoints";
        private const string DefaultStyleNewWaypointsDefault = "";

        private const string DefaultStyleNewRoutesKeyName = "DefaultStyleNewRoutes";
        private const string DefaultStyleNewRoutesDefault = "";

        private const string DefaultStyleNewTracksKeyName = "DefaultStyleNewTracks";
        private const string DefaultStyleNewTracksDefault = "";

        private const string PowerExtExpireKeyName = "PowerExtExpire";
        private DateTime PowerExtExpireDefault = new DateTime(2000, 1, 1);

        private const string PowerExtAvailableKeyName = "PowerExtAvailable";
        private const bool PowerExtAvailableDefault = false;

        private const string TaskSliderSizeKeyName = "TaskSliderSize";
        /// <summary>
        /// The only double setting in the class, read and written through the double overloads.
        /// </summary>
        private const double TaskSliderSizeDefault = 400d;

        private const string DashShowScaleKeyName = "DashShowScale";
        private const bool DashShowScaleDefault = true;

        private const string DashZoomButtonsKeyName = "DashZoomButtons";
        private const bool DashZoomButtonsDefault = true;

        /// <summary>
        /// The stored key is "DashMobButton" and, two lines down, "DashCompassButton". Both are
        /// shorter than their property names, so searching stored data for the property name finds
        /// neither.
        /// </summary>
        private const string DashShowMobButtonKeyName = "DashMobButton";
        private const bool DashShowMobButtonDefault = false;

        private const string DashShowCompassButtonKeyName = "DashCompassButton";
        private const bool DashShowCompassButtonDefault = true;

        private const string StauMapVisibleKeyName = "StauMapVisible";
        private const bool StauMapVisibleDefault = false;

        private const string WeatherMapVisibleKeyName = "WeatherMapVisible";
        private const bool WeatherMapVisibleDefault = false;

        private const string DefaultWeatherFlagsKeyName = "DefaultWeatherFlags";
        /// <summary>
        /// This default goes through the same bit clearing as a stored value. If 51 has the
        /// Temperatures bit set, a fresh install therefore reads back a smaller number than 51.
        /// </summary>
        private const int DefaultWeatherFlagsDefault = 51;

        private const string WindSpeedMSKeyName = "WindSpeedMS";
        private const bool WindSpeedMSDefault = false;

        private const string DefaultWeatherProviderKeyName = "DefaultWeatherProvider";
        private const string DefaultWeatherProviderDefault = "OpenWeatherMap.org";

        private const string CurrentVersionLicKeyName = "CurrentVersionLic";
        private const string CurrentVersionLicDefault = "";

        private const string SearchOnlyActiveDbKeyName = "SearchOnlyActiveDb";
        private const bool SearchOnlyActiveDbDefault = true;

        private const string ShareFormatKeyName = "ShareFormat";
        private const int ShareFormatDefault = 0;
      
        /// <summary>
        /// The value under this key is zipped Base64, not the plain text that the PersonalData
        /// property exposes, so code reading the key directly would see the encoded form.
        /// </summary>
        private const string PersonalDataKeyName = "PersonalData";
        private const string PersonalDataDefault = "";

        private const string HiddenMarksUIDsKeyName = "HiddenMarksUIDs";
        private const string HiddenMarksUIDsDefault = "";

        private const string CrashAutoReportKeyName = "CrashAutoReport";
        private const bool CrashAutoReportDefault = true;

        #endregion
     
        /// <summary>
        /// There is one write overload per stored type. The compiler picks among them by the
        /// value's static type, which is why enum properties cast to int before calling.
        /// </summary>
        public abstract void AddOrUpdateValue(string key, string value);

        public abstract void AddOrUpdateValue(string key, int value);

        public abstract void AddOrUpdateValue(string key, bool value);

        public abstract void AddOrUpdateValue(string key, float value);

        public abstract void AddOrUpdateValue(string key, double value);

        public abstract void AddOrUpdateValue(string key, DateTime value);

        public abstract void AddOrUpdateValue(string key, Coordinate value);

        /// <summary>
        /// The read counterparts are chosen the same way, by the type of defaultValue. A key
        /// written through the int overload must also be read with an int default to reach the same
        /// typed accessor.
        /// </summary>
        public abstract string GetValueOrDefault(string key, string defaultValue);

        public abstract int GetValueOrDefault(string key, int defaultValue);

        public abstract bool GetValueOrDefault(string key, bool defaultValue);

        public abstract float GetValueOrDefault(string key, float defaultValue);

        public abstract double GetValueOrDefault(string key, double defaultValue);

        public abstract DateTime GetValueOrDefault(string key, DateTime defaultValue);

        public abstract Coordinate GetValueOrDefault(string key, Coordinate defaultValue);

        #region TYPED missing
        /// <summary>
        /// This property and most below are thin wrappers: the getter passes the paired default,
        /// the setter writes unconditionally, and nothing raises a change notification.
        /// </summary>
        public bool InfoInRecordlist
        {
            get
            {
                return GetValueOrDefault(InfoInRecordlistKeyName, InfoInRecordlistDefault);
            }
            set
            {
                AddOrUpdateValue(InfoInRecordlistKeyName, value);
            }
        }

        public bool LightTheme
        {
            get
            {
                return GetValueOrDefault(LightThemeKeyName, LightThemeDefault);
            }
            set
            {
                AddOrUpdateValue(LightThemeKeyName, value);
            }
        }

        public bool NoPowerSave
        {
            get
            {
                return GetValueOrDefault(NoPowerSaveKeyName, NoPowerSaveDefault);
            }
            set
            {
                AddOrUpdateValue(NoPowerSaveKeyName, value);
            }
        }

        public float MapZoomlevel
        {
            get
            {
                // The zoom level is neither clamped nor rounded, so any stored float comes back
                // exactly as written.
                return GetValueOrDefault(MapZoomlevelKeyName, MapZoomlevelDefault);
            }
            set
            {
                AddOrUpdateValue(MapZoomlevelKeyName, value);
            }
        }

        /// <summary>
        /// The property name and the stored key differ: the key is "GlobalMap", without "DbKey".
        /// </summary>
        public string GlobalMapDbKey
        {
            get
            {
                return GetValueOrDefault(GlobalMapKeyName, GlobalMapDefault);
            }
            set
            {
                AddOrUpdateValue(GlobalMapKeyName, value);
            }
        }

        /// <summary>
        /// Positions go through the Coordinate overloads, so how a coordinate is encoded in the
        /// store is left entirely to the subclass.
        /// </summary>
        public Coordinate MapCenter
        {
            get
            {
                return GetValueOrDefault(MapCenterKeyName, MapCenterDefault);
            }
            set
            {
                AddOrUpdateValue(MapCenterKeyName, value);
            }
        }

        public Coordinate CursorLocation
        {
            get
            {
                return GetValueOrDefault(CursorLocationKeyName, CursorLocationDefault);
            }
            set
            {
                AddOrUpdateValue(CursorLocationKeyName, value);
            }
        }

        public Coordinate MyLastLocation
        {
            get
            {
                return GetValueOrDefault(MyLastLocationKeyName, MyLastLocationDefault);
            }
            set
            {
                AddOrUpdateValue(MyLastLocationKeyName, value);
            }
        }

        /// <summary>
        /// Tokens are stored under the given key with the "sa_" prefix, so they cannot clash with
        /// the named settings. A token that was never stored reads back as an empty string.
        /// </summary>
        public String GetSimpleAuthToken(string key)
        {
                // The key is concatenated without a check, so a null key becomes plain "sa_" and
                // every null key shares that one entry.
                return GetValueOrDefault("sa_"+key, string.Empty);
        }

        /// <summary>
        /// Writes under the same "sa_" prefixed key that GetSimpleAuthToken reads.
        /// </summary>
        public void SetSimpleAuthToken(string key,String value)
        {
            // A null key maps to the same "sa_" entry here as in GetSimpleAuthToken, so null keys
            // round-trip to one shared value.
            AddOrUpdateValue("sa_" + key, value);
        }

        public bool GpsActive
        {
            get
            {
                // GpsActiveDefault is read at call time, so an assignment to that static field
                // changes the next read for any install with no stored value.
                return GetValueOrDefault(GpsActiveKeyName, GpsActiveDefault);
            }
            set
            {
                AddOrUpdateValue(GpsActiveKeyName, value);
            }
        }
        public bool GpsNewTracklogEachDay
        {
            get
            {
                return GetValueOrDefault(GpsNewTracklogEachDayKeyName, GpsNewTracklogEachDayDefault);
            }
            set
            {
                AddOrUpdateValue(GpsNewTracklogEachDayKeyName, value);
            }
        }


        public bool TileDownloadNeedWifi
        {
            get
            {
                return GetValueOrDefault(TileDownloadNeedWifiKeyName, TileDownloadNeedWifiDefault);
            }
            set
            {
                AddOrUpdateValue(TileDownloadNeedWifiKeyName, value);
            }
        }

        public bool MapSettingQmvLineinfo
        {
            get
            {
                return GetValueOrDefault(MapSettingQmvLineinfoKeyName, MapSettingQmvLineinfoDefault);
            }
            set
            {
                AddOrUpdateValue(MapSettingQmvLineinfoKeyName, value);
            }
        }

        public bool MapSettingDebugInfo
        {
            get
            {
                return GetValueOrDefault(MapSettingDebugInfoKeyName, MapSettingDebugInfoDefault);
            }
            set
            {
                AddOrUpdateValue(MapSettingDebugInfoKeyName, value);
            }
        }

        /// <summary>
        /// This key is separate from AutoCenterLocation, which uses its own space-prefixed key;
        /// nothing here keeps the two in step.
        /// </summary>
        public bool MapSettingCenterLocation
        {
            get
            {
                return GetValueOrDefault(MapSettingCenterLocationKeyName, MapSettingCenterLocationDefault);
            }
            set
            {
                AddOrUpdateValue(MapSettingCenterLocationKeyName, value);
            }
        }

        public bool AllowGpsBackground
        {
            get
            {
                return GetValueOrDefault(AllowGpsBackgroundKeyName, AllowGpsBackgroundDefault);
            }
            set
            {
                AddOrUpdateValue(AllowGpsBackgroundKeyName, value);
            }
        }

        public string LastBottomMenu
        {
            get
            {
                return GetValueOrDefault(LastBottomMenuKeyName, LastBottomMenuDefault);
            }
            set
            {
                AddOrUpdateValue(LastBottomMenuKeyName, value);
            }
        }

        public bool TracklogActive
        {
            get
            {
                return GetValueOrDefault(TracklogActiveKeyName, TracklogActiveDefault);
            }
            set
            {
                AddOrUpdateValue(TracklogActiveKeyName, value);
            }
        }

        public eMapMode MapCartographicMode
        {
            get
            {
                // Enum settings are stored as their integer value. Renumbering the enum changes
                // the meaning of values already stored. The cast back has no range check, so an
                // unknown number comes back as an undefined enum value.
                var mode = GetValueOrDefault(MapCartographicModeKeyName, (int)MapCartographicModeDefault);
                return (eMapMode)mode;
            }
            set
            {
                // The cast is required: an enum does not convert implicitly to int, so without it
                // no AddOrUpdateValue overload would match and the code would not compile.
                AddOrUpdateValue(MapCartographicModeKeyName, (int)value);
            }
        }

        public bool MapSettingColormodeDark
        {
            get
            {
                return GetValueOrDefault(MapSettingColormodeDarkKeyName, MapSettingColormodeDarkDefault);
            }
            set
            {
                AddOrUpdateValue(MapSettingColormodeDarkKeyName, value);
            }
        }

        public bool MapSettingsCursorAddress
        {
            get
            {
                return GetValueOrDefault(MapSettingsCursorAddressKeyName, MapSettingsCursorAddressDefault);
            }
            set
            {
                AddOrUpdateValue(MapSettingsCursorAddressKeyName, value);
            }
        }

        public bool MapSettingsCursorElevation
        {
            get
            {
                return GetValueOrDefault(MapSettingsCursorElevationKeyName, MapSettingsCursorElevationDefault);
            }
            set
            {
                AddOrUpdateValue(MapSettingsCursorElevationKeyName, value);
            }
        }

        public bool MapSettingsDisplayCenterCoords
        {
            get
            {
                return GetValueOrDefault(MapSettingsDisplayCenterCoordsKeyName, MapSettingsDisplayCenterCoordsDefault);
            }
            set
            {
                AddOrUpdateValue(MapSettingsDisplayCenterCoordsKeyName, value);
            }
        }

        public bool MapDisplayLandmarks
        {
            get
            {
                return GetValueOrDefault(MapDisplayLandmarksKeyName, MapDisplayLandmarksDefault);
            }
            set
            {
                AddOrUpdateValue(MapDisplayLandmarksKeyName, value);
            }
        }

        public bool MapDisplayTraffic
        {
            get
            {
                return GetValueOrDefault(MapDisplayTrafficKeyName, MapDisplayTrafficDefault);
            }
            set
            {
                AddOrUpdateValue(MapDisplayTrafficKeyName, value);
            }
        }

        public bool MapDisplayPedestrian
        {
            get
            {
                return GetValueOrDefault(MapDisplayPedestrianKeyName, MapDisplayPedestrianDefault);
            }
            set
            {
                AddOrUpdateValue(MapDisplayPedestrianKeyName, value);
            }
        }

        public bool MapSettingPitch60
        {
            get
            {
                return GetValueOrDefault(MapSettingPitch60KeyName, MapSettingPitch60Default);
            }
            set
            {
                AddOrUpdateValue(MapSettingPitch60KeyName, value);
            }
        }
        public bool MapSettingHeadingUp
        {
            get
            {
                return GetValueOrDefault(MapSettingHeadingUpKeyName, MapSettingHeadingUpDefault);
            }
            set
            {
                AddOrUpdateValue(MapSettingHeadingUpKeyName, value);
            }
        }

        public bool MapSettingAutohideButtons
        {
            get
            {
                return GetValueOrDefault(MapSettingAutohideButtonsKeyName, MapSettingAutohideButtonsDefault);
            }
            set
            {
                AddOrUpdateValue(MapSettingAutohideButtonsKeyName, value);
            }
        }

        public bool MapSettingAnimation
        {
            get
            {
                return GetValueOrDefault(MapSettingAnimationKeyName, MapSettingAnimationDefault);
            }
            set
            {
                AddOrUpdateValue(MapSettingAnimationKeyName, value);
            }
        }

        public bool MapSettingZoomCentersCursor
        {
            get
            {
                return GetValueOrDefault(MapSettingZoomCentersCursorKeyName, MapSettingZoomCentersCursorDefault);
            }
            set
            {
                AddOrUpdateValue(MapSettingZoomCentersCursorKeyName, value);
            }
        }

        /// <summary>
        /// On a fresh install this reads false while GpsActive reads true. The two keys are
        /// independent, and nothing in this class ties one to the other or to AllowGpsBackground.
        /// </summary>
        public bool AllowLocation
        {
            get
            {
                return GetValueOrDefault(AllowLocationKeyName, AllowLocationDefault);
            }
            set
            {
                AddOrUpdateValue(AllowLocationKeyName, value);
            }
        }

        public bool DebugMockLocations
        {
            get
            {
                return GetValueOrDefault(DebugMockLocationsKeyName, DebugMockLocationsDefault);
            }
            set
            {
                AddOrUpdateValue(DebugMockLocationsKeyName, value);
            }
        }

        public bool MapChooserBing
        {
            get
            {
                return GetValueOrDefault(MapChooserBingKeyName, MapChooserBingDefault);
            }
            set
            {
                AddOrUpdateValue(MapChooserBingKeyName, value);
            }
        }

        public bool MapChooserOverlay
        {
            get
            {
                return GetValueOrDefault(MapChooserOverlayKeyName, MapChooserOverlayDefault);
            }
            set
            {
                AddOrUpdateValue(MapChooserOverlayKeyName, value);
            }
        }

        /// <summary>
        /// The URL is stored as plain text without any format check; an unset value reads back as
        /// an empty string.
        /// </summary>
        public string MapOverlayUrl
        {
            get
            {
                return GetValueOrDefault(MapOverlayUrlKeyName, MapOverlayUrlDefault);
            }
            set
            {
                AddOrUpdateValue(MapOverlayUrlKeyName, value);
            }
        }

        public bool SaveWpGetAddress
        {
            get
            {
                return GetValueOrDefault(SaveWpGetAddressKeyName, SaveWpGetAddressDefault);
            }
            set
            {
                AddOrUpdateValue(SaveWpGetAddressKeyName, value);
            }
        }
        
        public bool SaveWpCursor
        {
            get
            {
                return GetValueOrDefault(SaveWpCursorKeyName, SaveWpCursorDefault);
            }
            set
            {
                AddOrUpdateValue(SaveWpCursorKeyName, value);
            }
        }
        
        public bool StatusBarVisible
        {
            get
            {
                return GetValueOrDefault(StatusBarVisibleKeyName, StatusBarVisibleDefault);
            }
            set
            {
                AddOrUpdateValue(StatusBarVisibleKeyName, value);
            }
        }
        
        public bool CursorInfoVisible
        {
            get
            {
                return GetValueOrDefault(CursorInfoVisibleKeyName, CursorInfoVisibleDefault);
            }
            set
            {
                AddOrUpdateValue(CursorInfoVisibleKeyName, value);
            }
        }
        
        public bool NaviInfoVisible
        {
            get
            {
                return GetValueOrDefault(NaviInfoVisibleKeyName, NaviInfoVisibleDefault);
            }
            set
            {
                AddOrUpdateValue(NaviInfoVisibleKeyName, value);
            }
        }

        public bool SearchInfoVisible
        {
            get { return GetValueOrDefault(SearchInfoVisibleKeyName, SearchInfoVisibleDefault); }
            set { AddOrUpdateValue(SearchInfoVisibleKeyName, value); }
        }
        
        public string SearchLast
        {
            get
            {
                return GetValueOrDefault(SearchLastKeyName, SearchLastDefault);
            }
            set
            {
                AddOrUpdateValue(SearchLastKeyName, value);
            }
        }
        
        public string LastImportPath
        {
            get
            {
                return GetValueOrDefault(LastImportPathKeyName, LastImportPathDefault);
            }
            set
            {
                AddOrUpdateValue(LastImportPathKeyName, value);
            }
        }
        
        public string UILanguage
        {
            get
            {
                return GetValueOrDefault(UILanguageKeyName, UILanguageDefault);
            }
            set
            {
                AddOrUpdateValue(UILanguageKeyName, value);
            }
        }

        public string ActiveDatabaseName
        {
            get
            {
                return GetValueOrDefault(ActiveDatabaseNameKeyName, ActiveDatabaseNameDefault);
            }
            set
            {
                AddOrUpdateValue(ActiveDatabaseNameKeyName, value);
            }
        }
        
        public string UserId
        {
            get
            {
                return GetValueOrDefault(UserIdKeyName, UserIdDefault);
            }
            set
            {
                AddOrUpdateValue(UserIdKeyName, value);
            }
        }
        
        public string QmzKey
        {
            get
            {
                return GetValueOrDefault(QmzKeyKeyName, QmzKeyDefault);
            }
            set
            {
                AddOrUpdateValue(QmzKeyKeyName, value);
            }
        }
        
        public bool ShareMyLocation
        {
            get
            {
                return GetValueOrDefault(ShareMyLocationKeyName, ShareMyLocationDefault);
            }
            set
            {
                AddOrUpdateValue(ShareMyLocationKeyName, value);
            }
        }
        
        public int ShareIntervallSeconds
        {
            get
            {
                // The getter applies no floor of its own, so it returns whatever number the store
                // holds for this key.
                return GetValueOrDefault(ShareIntervallSecondsKeyName, ShareIntervallSecondsDefault);

            }
            set
            {
                // Values of 30 or less are dropped without notice and the previous stored value
                // stays. For example, setting 15 leaves 60 if nothing was stored before.
                if(value > 30) AddOrUpdateValue(ShareIntervallSecondsKeyName, value);

            }
        }
        
        public int SharedIntervallSeconds
        {
            get
            {
                return GetValueOrDefault(SharedIntervallSecondsKeyName, SharedIntervallSecondsDefault);

            }
            set
            {
                // Same rule as ShareIntervallSeconds: only values above 30 are written. Because of
                // that, the default of 30 can never be stored again through this setter once it
                // has been changed.
                if(value > 30) AddOrUpdateValue(SharedIntervallSecondsKeyName, value);

            }
        }
        
        public int WebMapRefreshMinutes
        {
            get
            {
                // Unlike the share intervals, this setter has no minimum, so 0 or a negative
                // number of minutes is stored as given.
                return GetValueOrDefault(WebMapRefreshMinutesKeyName, WebMapRefreshMinutesDefault);
                
            }
            set
            {
                AddOrUpdateValue(WebMapRefreshMinutesKeyName, value);
                
            }
        }

        public int AutoCenterLocationSeconds
        {
            get { return  GetValueOrDefault(AutoCenterLocationSecondsKeyName, AutoCenterLocationSecondsDefault); }
            // Also written without a range check; for example, 0 seconds is stored and read back
            // as 0.
            set { AddOrUpdateValue(AutoCenterLocationSecondsKeyName, value); }
        }
        
        
        public float NaviInfoSizeFactor
        {
            get
            {
                return GetValueOrDefault(NaviInfoSizeFactorKeyName, NaviInfoSizeFactorDefault);
            }
            set
            {
                AddOrUpdateValue(NaviInfoSizeFactorKeyName, value);
            }
        }
        
        public string NaviMyLocationSymbol
        {
            get
            {
                return GetValueOrDefault(NaviMyLocationSymbolKeyName, NaviMyLocationSymbolDefault);
            }
            set
            {
                AddOrUpdateValue(NaviMyLocationSymbolKeyName, value);
            }
        }
        
        public bool NaviShowFullInstructions
        {
            get
            {
                return GetValueOrDefault(NaviShowFullInstructionsKeyName, NaviShowFullInstructionsDefault);
            }
            set
            {
                AddOrUpdateValue(NaviShowFullInstructionsKeyName, value);
            }
        }
        
        public bool NaviShowTrip
        {
            get
            {
                return GetValueOrDefault(NaviShowTripKeyName, NaviShowTripDefault);
            }
            set
            {
                AddOrUpdateValue(NaviShowTripKeyName, value);
            }
        }
        public bool NaviShowTotaldist
        {
            get
            {
                return GetValueOrDefault(NaviShowTotaldistKeyName, NaviShowTotaldistDefault);
            }
            set
            {
                AddOrUpdateValue(NaviShowTotaldistKeyName, value);
            }
        }
        public bool NaviShowManoever
        {
            get
            {
                return GetValueOrDefault(NaviShowManoeverKeyName, NaviShowManoeverDefault);
            }
            set
            {
                AddOrUpdateValue(NaviShowManoeverKeyName, value);
            }
        }

        public bool AutoCenterLocation
        {
            get { return GetValueOrDefault(AutoCenterLocationKeyName, AutoCenterLocationDefault); }
            set { AddOrUpdateValue(AutoCenterLocationKeyName, value);}
        }

        public string ShareMyID
        {
            get { return GetValueOrDefault(ShareMyIDKeyName, ShareMyIDDefault); }
            set { AddOrUpdateValue(ShareMyIDKeyName, value);}
        }
        /// <summary>
        /// All shared keys sit in one string under a single entry; any splitting into separate keys
        /// happens outside this class.
        /// </summary>
        public string SharedKeys
        {
            get { return GetValueOrDefault(SharedKeysKeyName, SharedKeysDefault); }
            set { AddOrUpdateValue(SharedKeysKeyName, value);}
        }

        public string ShareMyKey
        {
            get { return GetValueOrDefault(ShareMyKeyKeyName, ShareMyKeyDefault); }
            set { AddOrUpdateValue(ShareMyKeyKeyName, value);}
        }

        public string ShareMyUID
        {
            get { return GetValueOrDefault(ShareMyUIDKeyName, ShareMyUIDDefault); }
            set { AddOrUpdateValue(ShareMyUIDKeyName, value);}
        }

        public bool ShareOnlyOnNewPosition
        {
            get { return GetValueOrDefault(ShareOnlyOnNewPositionKeyName, ShareOnlyOnNewPositionDefault); }
            set { AddOrUpdateValue(ShareOnlyOnNewPositionKeyName, value);}
        }

        public string ShareMessage
        {
            get { return GetValueOrDefault(ShareMessageKeyName, ShareMessageDefault); }
            set { AddOrUpdateValue(ShareMessageKeyName, value);}
        }

        public string SendEmailAddress
        {
            get { return GetValueOrDefault(SendEmailAddressKeyName, SendEmailAddressDefault); }
            set { AddOrUpdateValue(SendEmailAddressKeyName, value); }
        }

        /// <summary>
        /// Kept as a string, so leading zeros and a leading plus sign in a number survive the round
        /// trip.
        /// </summary>
        public string SendSMSNumber
        {
            get { return GetValueOrDefault(SendSMSNumberKeyName, SendSMSNumberDefault); }
            set { AddOrUpdateValue(SendSMSNumberKeyName, value); }
        }

        public int TracklogResolution
        {
            get { return GetValueOrDefault(TracklogResolutionKeyName, TracklogResolutionDefault); }
            set { AddOrUpdateValue(TracklogResolutionKeyName, value); }
        }

        public eClouds LiveCurrentCloud
        {
            get
            {
                // Stored as an int. The same renumbering and range rules apply as for
                // MapCartographicMode.
                var v = GetValueOrDefault(LiveCurrentCloudKeyName, (int)LiveCurrentCloudDefault);
                return (eClouds)v;
            }
            set
            {
                AddOrUpdateValue(LiveCurrentCloudKeyName, (int)value);
            }
        }
        public int NaviOptions
        {
            get
            {
                // The default bit set depends on the platform. The UWP and the other builds use
                // different flag enums, so the same stored number can mean different options on
                // different platforms.
                var Default =
                LanraVia.PlatformDependant.OS_Platform == LanraVia.PlatformDependant.OS.WindowsUwpXF
                    ? (int)(eNaviCalcOptionsUWP.Pois | eNaviCalcOptionsUWP.Car)
                    : (int)(eNaviCalcOptions.Pois | eNaviCalcOptions.Car);
                // Once a value has been written it comes back unchanged, so the platform-chosen
                // default only counts until the first write.
                return GetValueOrDefault(NaviOptionsKeyName, Default);
            }
            set { AddOrUpdateValue(NaviOptionsKeyName, value); }
        }
        public int NaviMoreOptions
        {
            get
            {
                // Literal key with a default of zero. This value is stored separately from
                // NaviOptions.
                return GetValueOrDefault("NaviMoreOptions", 0);
            }
            // This must use the same literal as the getter; the two strings are not shared through
            // a constant, so changing one alone breaks the round trip.
            set { AddOrUpdateValue("NaviMoreOptions", value); }
        }
        /// <summary>
        /// Copies both parts of a profile into the two navigation option keys. The writes are
        /// separate, so a failure in between leaves the two keys from different profiles.
        /// </summary>
        public void SetProfile(Profile profile)
        {
            // A null profile throws NullReferenceException here, before either key is written.
            NaviOptions = (int) profile.Flags;
            NaviMoreOptions = (int) profile.MoreOptions;
        }
        public int ExportFlags
        {
            get { return GetValueOrDefault(ExportFlagsKeyName, ExportFlagsDefault); }
            set { AddOrUpdateValue(ExportFlagsKeyName, value); }
        }

        public int ExportDest
        {
            get { return GetValueOrDefault(ExportDestKeyName, ExportDestDefault); }
            set { AddOrUpdateValue(ExportDestKeyName, value); }
        }

        public int ExportFormat
        {
            get { return GetValueOrDefault(ExportFormatKeyName, ExportFormatDefault); }
            set { AddOrUpdateValue(ExportFormatKeyName, value); }
        }

        public int AstroCenter
        {
            get { return GetValueOrDefault(AstroCenterKeyName, AstroCenterDefault); }
            set { AddOrUpdateValue(AstroCenterKeyName, value); }
        }

        public eSearchInWhichDbs FindDbFilter
        {
            get
            {
                // Stored as an int. A stored number with no matching member is returned unchecked.
                var v = GetValueOrDefault(FindDbFilterKeyName, (int) FindDbFilterDefault);
                return (eSearchInWhichDbs) v;
            }
            set { AddOrUpdateValue(FindDbFilterKeyName, (int) value); }
        }

        public eSearchInWhichDbsMappage FindDbFilterMappage
        {
            get
            {
                // Stored as an int, separate from FindDbFilter.
                var v = GetValueOrDefault(FindDbFilterMappageKeyName, (int)FindDbFilterMappageDefault);
                return (eSearchInWhichDbsMappage)v;
            }
            set { AddOrUpdateValue(FindDbFilterMappageKeyName, (int)value); }
        }

        public int FindSearchTab
        {
            get { return GetValueOrDefault(FindSearchTabKeyName, FindSearchTabDefault); }
            set { AddOrUpdateValue(FindSearchTabKeyName, value); }
        }

        public eSearchRegion FindRegionFilter
        {
            get
            {
                // Stored as an int. This key and FindRegionFilterMap share the enum type but keep
                // separate values.
                var v = GetValueOrDefault(FindRegionFilterKeyName, (int) FindRegionFilterDefault);
                return (eSearchRegion) v;
            }
            set { AddOrUpdateValue(FindRegionFilterKeyName, (int) value); }
        }

        public eSearchRegion FindRegionFilterMap
        {
            get
            {
                var v = GetValueOrDefault(FindRegionFilterMapKeyName, (int)FindRegionFilterMapDefault);
                return (eSearchRegion)v;
            }
            set { AddOrUpdateValue(FindRegionFilterMapKeyName, (int)value); }
        }

        public string FindEasyroutesAbos
        {
            get { return GetValueOrDefault(FindEasyroutesAbosKeyName, FindEasyroutesAbosDefault); }
            set { AddOrUpdateValue(FindEasyroutesAbosKeyName, value); }
        }

        /// <summary>
        /// Because the attribute has a message but no error flag, any use compiles with a warning
        /// rather than failing.
        /// </summary>
        [Obsolete("use personaldata")]
        public Authentification ZallaViaUser
        {
            get
            {
                // The stored string is handed unchanged to UserPassword64, and the
                // Authentification type decodes it into user and password.
                var userPassword = GetValueOrDefault(ZallaViaUserKeyName, string.Empty);
                // The object initialiser runs the UserPassword64 setter with the stored text; an
                // unset key hands it an empty string.
                var result = new Authentification { UserPassword64 = userPassword };
                //one time action
                if (result.Password == "LEGACY_PASSWORD_PLACEHOLDER")
                {
                    result.Username = "";
                    result.Password = "";
                    // This write happens inside a getter, so merely reading ZallaViaUser can
                    // change the store.
                    AddOrUpdateValue(ZallaViaUserKeyName, "");
                }

                return result;
            }
            // A null value throws NullReferenceException when UserPassword64 is read, before
            // anything is written.
            set
            {
                // Only the combined UserPassword64 form is stored. Username and Password are not
                // written as separate keys.
                AddOrUpdateValue(ZallaViaUserKeyName, value.UserPassword64);
            }
        }

        public string SDCardID
        {
            get { return GetValueOrDefault(SDCardIDKeyName, SDCardIDDefault); }
            set { AddOrUpdateValue(SDCardIDKeyName, value); }
        }

        public string RoutingFileLocal
        {
            get { return GetValueOrDefault(RoutingFileLocalKeyName, RoutingFileLocalDefault); }
            set { AddOrUpdateValue(RoutingFileLocalKeyName, value); }
        }

        public string RoutingExternalFiles
        {
            get { return GetValueOrDefault(RoutingExternalFilesKeyName, RoutingExternalFilesDefault); }
            set { AddOrUpdateValue(RoutingExternalFilesKeyName, value); }
        }

        public int RouteOptions
        {
            // Reads with a literal 0, which is the same value as RouteOptionsDefault.
            get { return GetValueOrDefault(RouteOptionsKeyName, 0); }
            set { AddOrUpdateValue(RouteOptionsKeyName, value); }
        }

        public DateTime ShareLastReport
        {
            // Dates go through the DateTime overloads, here and in UpdateLastCheck and
            // PowerExtExpire. How precision and time zone are kept therefore depends on the
            // subclass.
            get { return GetValueOrDefault(ShareLastReportKeyName, ShareLastReportDefault); }
            set { AddOrUpdateValue(ShareLastReportKeyName, value); }
        }

        public DateTime UpdateLastCheck
        {
            get { return GetValueOrDefault(UpdateLastCheckKeyName, UpdateLastCheckDefault); }
            set { AddOrUpdateValue(UpdateLastCheckKeyName, value); }
        }

        public bool UpdateAutoCheck
        {
            get { return GetValueOrDefault(UpdateAutoCheckKeyName, UpdateAutoCheckDefault); }
            set { AddOrUpdateValue(UpdateAutoCheckKeyName, value); }
        }

        public bool RouteListCollapsed
        {
            get { return GetValueOrDefault(RouteListCollapsedKeyName, RouteListCollapsedDefault); }
            set { AddOrUpdateValue(RouteListCollapsedKeyName, value); }
        }

        public bool MapSettingCompass
        {
            get { return GetValueOrDefault(MapSettingCompassKeyName, MapSettingCompassDefault); }
            set { AddOrUpdateValue(MapSettingCompassKeyName, value); }
        }

        public eCompassMode CompassMode
        {
            get
            {
                // Stored as an int, with no range check on the way back.
                var v = GetValueOrDefault(CompassModeKeyName, (int)CompassModeDefault);
                return (eCompassMode)v;
            }
            set
            {
                AddOrUpdateValue(CompassModeKeyName, (int)value);
            }
        }

        public bool NaviAutoRecalc
        {
            get { return GetValueOrDefault(NaviAutoRecalcKeyName, NaviAutoRecalcDefault); }
            set { AddOrUpdateValue(NaviAutoRecalcKeyName, value); }
        }

        public bool NaviVoice
        {
            get { return GetValueOrDefault(NaviVoiceKeyName, NaviVoiceDefault); }
            set { AddOrUpdateValue(NaviVoiceKeyName, value); }
        }

        /// <summary>
        /// A bare int with default 1 rather than an enum; nothing here restricts it to particular
        /// values.
        /// </summary>
        public int NaviVoiceGender
        {
            get { return GetValueOrDefault(NaviVoiceGenderKeyName, NaviVoiceGenderDefault); }
            set { AddOrUpdateValue(NaviVoiceGenderKeyName, value); }
        }

        public int MobNameMode
        {
            get { return GetValueOrDefault(MobNameModeKeyName, MobNameModeDefault); }
            set { AddOrUpdateValue(MobNameModeKeyName, value); }
        }

        public int CursorSaveNewNameMode
        {
            get { return GetValueOrDefault(CursorSaveNewNameModeKeyName, CursorSaveNewNameModeDefault); }
            set { AddOrUpdateValue(CursorSaveNewNameModeKeyName, value); }
        }

        public string MobNameFormat
        {
            get { return GetValueOrDefault(MobNameFormatKeyName, MobNameFormatDefault); }
            set { AddOrUpdateValue(MobNameFormatKeyName, value); }
        }

        /// <summary>
        /// The counter starts at 1 when nothing is stored. It is not advanced here, so callers must
        /// write it back after using it.
        /// </summary>
        public int MobNameNextNumber
        {
            get { return GetValueOrDefault(MobNameNextNumberKeyName, MobNameNextNumberDefault); }
            set { AddOrUpdateValue(MobNameNextNumberKeyName, value); }
        }

        public string LocalFolderToken
        {
            get { return GetValueOrDefault(LocalFolderTokenKeyName, LocalFolderTokenDefault); }
            set { AddOrUpdateValue(LocalFolderTokenKeyName, value); }
        }

        public eCoordinatesystem Coordinatesystem
        {
            get
            {
                // Stored as an int. Reordering eCoordinatesystem would change what existing
                // installs display.
                var cs = GetValueOrDefault(CoordinatesystemKeyName, (int)CoordinatesystemDefault);
                return (eCoordinatesystem)cs;
            }
            set { AddOrUpdateValue(CoordinatesystemKeyName, (int)value); }
        }

        public eUnits Units
        {
            get
            {
                // Stored as an int. A number outside eUnits is returned unchecked.
                var units = GetValueOrDefault(UnitsKeyName, (int)UnitsDefault);
                return (eUnits)units;
            }
            set { AddOrUpdateValue(UnitsKeyName, (int)value); }
        }

        public eMode WeatherMode
        {
            get
            {
                // Stored as an int, with no range check on the way back.
                var m = GetValueOrDefault(WeatherModeKeyName, (int)WeatherModeDefault);
                return (eMode)m;
            }
            set { AddOrUpdateValue(WeatherModeKeyName, (int)value); }
        }

        public bool Check1AdOv
        {
            get { return GetValueOrDefault(Check1AdOvKeyName, Check1AdOvDefault); }
            set { AddOrUpdateValue(Check1AdOvKeyName, value); }
        }

        /// <summary>
        /// Pivot positions are plain ints with no bounds check, so a stored index beyond the number
        /// of pages comes back unchanged. FindPageLastPivot and LivePageLastPivot behave the same
        /// way.
        /// </summary>
        public int GpsPageLastPivot
        {
            get { return GetValueOrDefault(GpsPageLastPivotKeyName, GpsPageLastPivotDefault); }
            set { AddOrUpdateValue(GpsPageLastPivotKeyName, value); }
        }

        public int FindPageLastPivot
        {
            get { return GetValueOrDefault(FindPageLastPivotKeyName, FindPageLastPivotDefault); }
            set { AddOrUpdateValue(FindPageLastPivotKeyName, value); }
        }

        public int LivePageLastPivot
        {
            get { return GetValueOrDefault(LivePageLastPivotKeyName, LivePageLastPivotDefault); }
            set { AddOrUpdateValue(LivePageLastPivotKeyName, value); }
        }


        public int OnlineSearchPortalServer
        {
            get { return GetValueOrDefault(OnlineSearchPortalServerKeyName, OnlineSearchPortalServerDefault); }
            set { AddOrUpdateValue(OnlineSearchPortalServerKeyName, value); }
        }

        /// <summary>
        /// The setter writes any string it is given. The fifteen-field layout of the default is
        /// therefore kept only if callers write values in that form.
        /// </summary>
        public string OnlineSearchPortalCategories
        {
            get { return GetValueOrDefault(OnlineSearchPortalCategoriesKeyName, OnlineSearchPortalCategoriesDefault); }
            set { AddOrUpdateValue(OnlineSearchPortalCategoriesKeyName, value); }
        }

        public string QvDownloadServerName
        {
            get
            {
                return GetValueOrDefault(QvDownloadServerNameKeyName, QvDownloadServerNameDefault);
            }
            set
            {
                AddOrUpdateValue(QvDownloadServerNameKeyName, value);
            }
        }

        public bool CreateDefaultDbs
        {
            get
            {
                return GetValueOrDefault(CreateDefaultDbsKeyName, CreateDefaultDbsDefault);
            }
            set
            {
                AddOrUpdateValue(CreateDefaultDbsKeyName, value);
            }
        }

        public bool AndroidUseExternalForDownloads
        {
            get
            {
                return GetValueOrDefault(AndroidUseExternalForDownloadsKeyName, AndroidUseExternalForDownloadsDefault);
            }
            set
            {
                AddOrUpdateValue(AndroidUseExternalForDownloadsKeyName, value);
            }
        }

        public string CurrentRoadbook
        {
            get
            {
                return GetValueOrDefault(CurrentRoadbookKeyName, CurrentRoadbookDefault);
            }
            set
            {
                AddOrUpdateValue(CurrentRoadbookKeyName, value);
            }
        }



        public eSearchDbFieldsFlags SearchDbFlags
        {
            get
            {
                // Flags enum stored as an int. Combinations of bits pass through the cast
                // unchanged.
                var v = GetValueOrDefault(SearchDbFlagsKeyName, (int)SearchDbFlagsDefault);
                return (eSearchDbFieldsFlags)v;
            }
            set
            {
                AddOrUpdateValue(SearchDbFlagsKeyName, (int)value);
            }
        }

        /// <summary>
        /// The value is in meters. The default of 50000 means a 50 km radius.
        /// </summary>
        public int FindRadiusMeter
        {
            get { return GetValueOrDefault(FindRadiusKeyName, FindRadiusDefault); }
            set { AddOrUpdateValue(FindRadiusKeyName, value); }
        }

        public string OnlineSearchPortalPhrase
        {
            get { return GetValueOrDefault(OnlineSearchPortalPhraseKeyName, OnlineSearchPortalPhraseDefault); }
            set { AddOrUpdateValue(OnlineSearchPortalPhraseKeyName, value); }
        }


        public Mode TableOrderBy
        {
            get
            {
                // Stored as an int, with the same unchecked cast back to Mode.
                var v = GetValueOrDefault(TableOrderByKeyName, (int)TableOrderByDefault);
                return (Mode)v;
            }
            set
            {
                AddOrUpdateValue(TableOrderByKeyName, (int)value);
            }
        }

        /// <summary>
        /// Reads 0 when nothing is stored. This class does not check that the ID refers to an
        /// existing route.
        /// </summary>
        public int ActiveRouteID
        {
            get
            {
                return GetValueOrDefault(ActiveRouteIDKeyName, ActiveRouteIDDefault);
            }
            set
            {
                AddOrUpdateValue(ActiveRouteIDKeyName, value);
            }
        }

        public string ActiveRouteHideUID
        {
            get
            {
                return GetValueOrDefault(ActiveRouteHideUIDKeyName, ActiveRouteHideUIDDefault);
            }
            set
            {
                AddOrUpdateValue(ActiveRouteHideUIDKeyName, value);
            }
        }

        public int SketchColor
        {
            get
            {
                // Colour values with the top bit set, such as the default, read back as negative
                // ints. A caller that needs an unsigned value has to cast back with
                // unchecked((uint)...).
                return GetValueOrDefault(SketchColorKeyName, SketchColorDefault);
            }
            set
            {
                AddOrUpdateValue(SketchColorKeyName, value);
            }
        }

        public int CacheFillZmin
        {
            get
            {
                // The minimum and maximum zoom are separate keys and are each written without
                // comparing them to the other.
                return GetValueOrDefault(CacheFillZminKeyName, CacheFillZminDefault);
            }
            set
            {
                AddOrUpdateValue(CacheFillZminKeyName, value);
            }
        }

        public int CacheFillZmax
        {
            get
            {
                return GetValueOrDefault(CacheFillZmaxKeyName, CacheFillZmaxDefault);
            }
            set
            {
                AddOrUpdateValue(CacheFillZmaxKeyName, value);
            }
        }

        public int CacheFillRadius
        {
            get
            {
                return GetValueOrDefault(CacheFillRadiusKeyName, CacheFillRadiusDefault);
            }
            set
            {
                AddOrUpdateValue(CacheFillRadiusKeyName, value);
            }
        }

        public int CacheFillMode
        {
            get
            {
                return GetValueOrDefault(CacheFillModeKeyName, CacheFillModeDefault);
            }
            set
            {
                AddOrUpdateValue(CacheFillModeKeyName, value);
            }
        }


        public float MapScaleFactorF
        {
            get
            {
                return GetValueOrDefault(MapScaleFactorFKeyName, MapScaleFactorFDefault);
            }
            set
            {
                AddOrUpdateValue(MapScaleFactorFKeyName, value);
            }
        }
        public float MarkScaleFactorF
        {
            get
            {
                return GetValueOrDefault(MarkScaleFactorFKeyName, MarkScaleFactorFDefault);
            }
            set
            {
                AddOrUpdateValue(MarkScaleFactorFKeyName, value);
            }
        }

        public float TorchBrightnessPercent
        {
            get
            {
                return GetValueOrDefault(TorchBrightnessPercentKeyName, TorchBrightnessPercentDefault);
            }
            set
            {
                AddOrUpdateValue(TorchBrightnessPercentKeyName, value);
            }
        }

        public int NaviAutoZoomFactor
        {
            // The property is named NaviAutoZoomFactor, but the stored key is "AutoZoomFactor".
            get { return GetValueOrDefault(AutoZoomFactorKeyName, AutoZoomFactorDefault); }
            set { AddOrUpdateValue(AutoZoomFactorKeyName, value); }
        }
        public Dictionary<DefaultStyles.StyleTypes, IMarkStyle> UserStyles
        {
            // Each read deserialises a fresh dictionary, so changes made to the returned object
            // are not kept until the whole dictionary is passed back through the setter.
            get
            {
                // An empty or missing entry gives null, not an empty dictionary, so callers must
                // check for null.
                var str = GetValueOrDefault(UserStylesKeyName, string.Empty);
                // Deserialisation uses the same dictionary type that the setter writes.
                return !string.IsNullOrEmpty(str)
                    ? HelperX.DeserialiseJsonString<Dictionary<DefaultStyles.StyleTypes, IMarkStyle>>(str)
                    : null;
            }

            set
            {
                // The styles are stored as indented JSON, and properties that hold their default
                // value are left out. Reading therefore relies on the style types filling in those
                // defaults themselves.
                var str = HelperX.SerialiseJsonString(value, false, Formatting.Indented,
                    DefaultValueHandling.Ignore);
                AddOrUpdateValue(UserStylesKeyName, str);
            }
        }

        public string DefaultStyleNewWaypoints
        {
            get { return GetValueOrDefault(DefaultStyleNewWaypointsKeyName, DefaultStyleNewWaypointsDefault); }
            set { AddOrUpdateValue(DefaultStyleNewWaypointsKeyName, value); }
        }

        public string DefaultStyleNewRoutes
        {
            get { return GetValueOrDefault(DefaultStyleNewRoutesKeyName, DefaultStyleNewRoutesDefault); }
            set { AddOrUpdateValue(DefaultStyleNewRoutesKeyName, value); }
        }

        public string DefaultStyleNewTracks
        {
            get { return GetValueOrDefault(DefaultStyleNewTracksKeyName, DefaultStyleNewTracksDefault); }
            set { AddOrUpdateValue(DefaultStyleNewTracksKeyName, value); }
        }

        public DateTime PowerExtExpire
        {
            get { return GetValueOrDefault(PowerExtExpireKeyName, PowerExtExpireDefault); }
            set { AddOrUpdateValue(PowerExtExpireKeyName, value); }
        }


        public bool PowerExtAvailable
        {
            get { return GetValueOrDefault(PowerExtAvailableKeyName, PowerExtAvailableDefault); }
            set { AddOrUpdateValue(PowerExtAvailableKeyName, value); }
        }

        /// <summary>
        /// One shared instance. Every read of NetDropSettings returns this same object after
        /// refreshing it from the store, so all callers see the same changes.
        /// </summary>
        private DropSettings _netDrop = new DropSettings();
        public DropSettings NetDropSettings
        {
            get
            {
                // These are literal keys with their defaults inline: listening off and port 4444.
                _netDrop.Listening = GetValueOrDefault("netdrop_listening", false);
                // The port comes through the int overload with no check that it lies in the valid
                // port range.
                _netDrop.Port = GetValueOrDefault("netdrop_port", 4444);
                return _netDrop;
            }
            // A null value throws before anything changes. Passing back the object the getter
            // returned works: it is copied onto itself and then written to the store.
            set
            {
                // The values are copied into the cached object rather than replacing it, so
                // references obtained earlier stay valid and updated.
                _netDrop.Listening = value.Listening;
                _netDrop.Port = value.Port;
                AddOrUpdateValue("netdrop_listening", value.Listening);
                AddOrUpdateValue("netdrop_port", value.Port);
            }
        }

        public double TaskSliderSize
        {
            get { return GetValueOrDefault(TaskSliderSizeKeyName, TaskSliderSizeDefault); }
            set { AddOrUpdateValue(TaskSliderSizeKeyName, value); }
        }

        public bool DashShowScale
        {
            get { return GetValueOrDefault(DashShowScaleKeyName, DashShowScaleDefault); }
            set { AddOrUpdateValue(DashShowScaleKeyName, value); }
        }

        /// <summary>
        /// The stored key is "DashZoomButtons", without the "Show" that the property name carries.
        /// </summary>
        public bool DashShowZoomButtons
        {
            get { return GetValueOrDefault(DashZoomButtonsKeyName, DashZoomButtonsDefault); }
            set { AddOrUpdateValue(DashZoomButtonsKeyName, value); }
        }

        public bool DashShowMobButton
        {
            get { return GetValueOrDefault(DashShowMobButtonKeyName, DashShowMobButtonDefault); }
            set { AddOrUpdateValue(DashShowMobButtonKeyName, value); }
        }

        public bool DashShowCompassButton
        {
            get { return GetValueOrDefault(DashShowCompassButtonKeyName, DashShowCompassButtonDefault); }
            set { AddOrUpdateValue(DashShowCompassButtonKeyName, value); }
        }

        public bool StauMapVisible
        {
            get { return GetValueOrDefault(StauMapVisibleKeyName, StauMapVisibleDefault); }
            set { AddOrUpdateValue(StauMapVisibleKeyName, value); }
        }

        public bool WeatherMapVisible
        {
            get { return GetValueOrDefault(WeatherMapVisibleKeyName, WeatherMapVisibleDefault); }
            set { AddOrUpdateValue(WeatherMapVisibleKeyName, value); }
        }

        public int DefaultWeatherFlags
        {
            get
            {
                var flags = GetValueOrDefault(DefaultWeatherFlagsKeyName, DefaultWeatherFlagsDefault);
                // The Temperatures bit is cleared on every read, whatever was stored. A caller
                // never gets it back from here, even right after setting it.
                HelperX.FlagClear(ref flags, (int) WdgtInfo.WeatherFlags.Temperatures);
                return flags;
            }
            set { AddOrUpdateValue(DefaultWeatherFlagsKeyName, value); }
        }

        public bool WindSpeedMS
        {
            get { return GetValueOrDefault(WindSpeedMSKeyName, WindSpeedMSDefault); }
            set { AddOrUpdateValue(WindSpeedMSKeyName, value); }
        }

        public string DefaultWeatherProvider
        {
            get { return GetValueOrDefault(DefaultWeatherProviderKeyName, DefaultWeatherProviderDefault); }
            set { AddOrUpdateValue(DefaultWeatherProviderKeyName, value); }
        }

        public string CurrentVersionLic
        {
            get { return GetValueOrDefault(CurrentVersionLicKeyName, CurrentVersionLicDefault); }
            set { AddOrUpdateValue(CurrentVersionLicKeyName, value); }
        }

        public bool SearchOnlyActiveDb
        {
            get { return GetValueOrDefault(SearchOnlyActiveDbKeyName, SearchOnlyActiveDbDefault); }
            set { AddOrUpdateValue(SearchOnlyActiveDbKeyName, value); }
        }

        public int ShareFormat
        {
            get { return GetValueOrDefault(ShareFormatKeyName, ShareFormatDefault); }
            set { AddOrUpdateValue(ShareFormatKeyName, value); }
        }

        public string PersonalData
        {
            get
            {
                // Every failure while reading or unzipping, including a stored value that is not
                // valid Base64 or not a zip, is swallowed and turned into an empty string.
                try
                {
                    var v = GetValueOrDefault(PersonalDataKeyName, PersonalDataDefault);
                    // A missing or empty entry returns an empty string without trying to unzip it.
                    if (string.IsNullOrEmpty(v))
                    {
                        return "";
                    }
                    return CompressTools.UnzipFromBase64(v);
                }
                catch (Exception)
                {
                    return "";
                }
            }
            // Unlike the getter, the setter catches nothing. If ZipAsBase64 throws, the exception
            // reaches the caller and the previous value stays stored, because AddOrUpdateValue is
            // never reached.
            set
            {
                // The text is stored compressed and Base64-encoded, which is the form the getter
                // expects to undo.
                var v = CompressTools.ZipAsBase64(value);
                AddOrUpdateValue(PersonalDataKeyName, v);
            }
        }

        public string HiddenMarksUIDs
        {
            get { return GetValueOrDefault(HiddenMarksUIDsKeyName, HiddenMarksUIDsDefault); }
            set { AddOrUpdateValue(HiddenMarksUIDsKeyName, value); }
        }
        public bool CrashAutoReport
        {
            get { return GetValueOrDefault(CrashAutoReportKeyName, CrashAutoReportDefault); }
            set { AddOrUpdateValue(CrashAutoReportKeyName, value); }
        }
        #endregion

    }
}
