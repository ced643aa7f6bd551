/*
 * Defines the feature flags and the contracts that decide what a product version allows. IVersion
 * answers whether a module id or a Function is allowed and whether a function's control is
 * visible. It also gives caps on databases, visible POI categories and open maps.
 * IAllowableFunction carries a Function with a write-only initial value, and SetAllowed receives
 * the active version.
 */
using LanraVia;
using LanraVia.Db;
using LanraVia.Db.DefaultDbs;
using LanraVia.User;
using LanraVia.Navi.Profiles;
using GarviVel.User.Oem;


namespace GarviVel.User.SpecificVersion
{
	/// <summary>
	/// Members are numbered from 0 in declaration order, so inserting one shifts every later value,
	/// including any that were stored as numbers.
	/// </summary>
	public enum Function
	{
		None,
		Basic,
		OfflineElevations,
		SearchFull,
		AlternativeRoutes,
		Tracknavigation,
		RoutingOptionsFull,
		RoutingOptionsLimited,
		OfflineMaps,
		OfflineRouting,
		ShareData,
		ShareLocation,
		Weather,
		WeatherYRNO,
		RoundTrips,
		RouteOptionCurvy,
		RoadSurface,
		Tracklogs,
		PoisAlongRoute,
		TravelExpenses,
		Max3,
		Max99,
		ExportGpx,
		ExportOther,
		WriteableDbs,
		EditInMap,
		EditInMap2,
		PM,
		Search,
		Print,
		PlanningRts,
		PlanningRtsEx,
		Routing,
		GpsSendReceive,
		ImportGpx,
		ImportOther,
		MapExport,
		OnlinePoiLayer,
		PlanningTrsWps,
		DownloadTours,
		DownloadMaps,
		GpsOnline,
		Navi,
		Live,
		Connections,
		MultiMapwindows,
		NetDrop,
		CalibrateMaps,
		QmvrCompiler,
		Multitracking,
		Roadbookeditor,
		ShapeFormat,
		Drawings,
		Projects,
		RouteOptimization,
		Traffic,
		DemShader,
		QvPhoto,
		MaintenanceUpdateApp,
		OnlyQvNotEr,
		DatatypesEx,
		ChooseMaps,
		Trip,
		ExtentedTrackEditing,
		EditDefaultStyle,
		GoogleMaps,
		Stau,
	}

	public interface IAllowableFunction
	{
		Function Allowed { get; set; }
		/// <summary>
		/// Write-only, so the initial value cannot be read back through this interface.
		/// </summary>
		Function AllowedInitially { set; }
		void SetAllowed(IVersion activeversion);
	}

	public interface IVersion
	{
		string Name { get; }
		string QvArticleNo { get; }
		Module Module { get; set; }
		string SplashImage { get; }

		/// <summary>
		/// Modules can be checked by string id, and features by Function through the overload
		/// below.
		/// </summary>
		bool IsAllowed(string moduleid);
		bool IsAllowed(Function function);
		/// <summary>
		/// Visibility is asked separately from IsAllowed, so the interface lets a shown control and
		/// an allowed function differ.
		/// </summary>
		bool IsControlVisible(Function function);
		int MaxCountDbs { get; }
		int MaxCountPoicatsVisible { get; }
		int MaxCountMapsOpen { get; }
	}
}
