/*
 * Defines the mobile editions as IVersion implementations, each giving an article number, usage
 * limits and the Function values it blocks. GarrarelStandard blocks a fixed list and caps
 * databases, visible POI categories and open maps at 3. GarrarelPU derives from it, allows every
 * module and function and raises the caps, and GarrarelTrial only renames PU. GarrarelBasic and
 * LanraviaViewer stand alone with their own block lists. The ARTICLEID values are lowercase on
 * Android and uppercase elsewhere.
 */
namespace GarviVel.User.SpecificVersion
{
	using LanraVia;
	using System;
	using System.Collections.Generic;
	using System.Linq;

	/// <summary>
	/// Inherits the PU permissions and limits; only the display name and article number differ.
	/// </summary>
	public class GarrarelTrial : GarrarelPU
	{
		public override string ToString()
		{
			// With no Module the format argument is null, so the text ends in an empty " ()".
			return this.Name + string.Format(" ({0})", Module?.ExpireInfo);
		}

		public override string Name { get; } = "DrasaZa X Mobile Poweruser TRIAL";
		public override string QvArticleNo { get; } = "QVXDEMO";
    }


	public class GarrarelPU : GarrarelStandard
	{
		public const string ARTICLENAME = "DrasaZa X Mobile Poweruser";
		/// <summary>
		/// The case of the id depends on the platform, so any comparison against it must allow for
		/// both forms.
		/// </summary>
		public static string ARTICLEID { get { return PlatformDependant.IsAndroid ? "s00462" : "S00462"; } }

		/// <summary>
		/// Both overloads ignore the base block lists, so every module and function is allowed.
		/// </summary>
		public override bool IsAllowed(string moduleid)
		{
			return true;
		}
		public override bool IsAllowed(Function function)
		{
			return true;
		}

		public override string ToString()
		{
			return this.Name + string.Format(" ({0})", Module?.ExpireInfo);
		}

		/// <summary>
		/// These override the base caps of 3: 99 databases and 9 each for visible POI categories
		/// and open maps.
		/// </summary>
		public override int MaxCountDbs { get; } = 99;
		public override int MaxCountPoicatsVisible { get; } = 9;
		public override int MaxCountMapsOpen { get; } = 9;
		public override string Name { get; } = "DrasaZa X Mobile Poweruser";
		public override string QvArticleNo { get; } = ARTICLEID;
	}

	/// <summary>
	/// Holds only an article name and id; it does not implement IVersion.
	/// </summary>
	public class GarrarelEmailSupport
    {
		public const string ARTICLENAME = "Email support";
		public static string ARTICLEID { get { return PlatformDependant.IsAndroid ? "s00470" : "S00470"; } }
	}

	public class GarrarelStandard : IVersion
	{
		public const string ARTICLENAME = "DrasaZa X Mobile Standard";
		public static string ARTICLEID { get { return PlatformDependant.IsAndroid ? "s00460" : "S00460"; } }

		/// <summary>
		/// The caps are virtual so derived editions can raise them.
		/// </summary>
		public virtual int MaxCountDbs { get; } = 3;
		public virtual int MaxCountPoicatsVisible { get; } = 3;
		public virtual int MaxCountMapsOpen { get; } = 3;
		public virtual string Name { get; } = "DrasaZa X Mobile Standard";
		public virtual string QvArticleNo { get; } = ARTICLEID;

		/// <summary>
		/// This property is never assigned and reads null.
		/// </summary>
		public string SplashImage { get; }

		public Module Module { get; set; }

		public virtual bool IsAllowed(string moduleid)
		{
			// ModuleBlackList is empty, so every module id passes.
			return !this.ModuleBlackList.Contains(moduleid);
		}
		public virtual bool IsAllowed(Function function)
		{
			return !FunctionBlackList.Contains(function);
		}

		public bool IsControlVisible(Function function)
		{
			return true;
		}

		public override string ToString()
		{
			return this.Name + string.Format(" ({0})", Module?.ExpireInfo);
		}

		private List<string> ModuleBlackList { get; } = new List<string>();
		/// <summary>
		/// Only this class's IsAllowed reads this list. Derived classes that override IsAllowed to
		/// return true bypass it.
		/// </summary>
		private List<Function> FunctionBlackList { get; } = new List<Function>()
		{
			Function.WeatherYRNO, Function.RoadSurface, Function.OfflineElevations, Function.Projects, Function.PoisAlongRoute,
			Function.TravelExpenses, Function.QvPhoto, Function.RouteOptimization,
			Function.Max99, Function.Trip, Function.ExtentedTrackEditing, Function.EditDefaultStyle, Function.Stau
		};
	}

	/// <summary>
	/// QvArticleNo and SplashImage are never assigned and read null. MaxCountDbs has no initializer
	/// and reads 0, while the other two caps are 1.
	/// </summary>
	public class GarrarelBasic : IVersion
	{
		public string Name { get { return "DrasaZa X Mobile Basic"; } }
		public string QvArticleNo { get; }
		public string SplashImage { get; }

		public Module Module { get; set; }

		public int MaxCountDbs { get; }
		public int MaxCountPoicatsVisible { get; } = 1;
		public int MaxCountMapsOpen { get; } = 1;


		private List<string> ModuleBlackList { get; } = new List<string>();
		/// <summary>
		/// Blocks far more than GarrarelStandard, including offline, import, export and sharing
		/// functions.
		/// </summary>
		private List<Function> FunctionBlackList { get; } = new List<Function>()
		{
			Function.PlanningRts, Function.Tracknavigation, Function.RoutingOptionsFull, Function.RouteOptimization, Function.Traffic,
			Function.OfflineMaps, Function.OfflineRouting, Function.ShareData, Function.ShareLocation, Function.Weather,
			Function.WeatherYRNO, Function.PM, Function.RoundTrips, Function.RouteOptionCurvy, Function.RoadSurface,
			Function.AlternativeRoutes, Function.Tracklogs, Function.Max99, Function.Max3, Function.ImportGpx, Function.ImportOther,
			Function.ExportGpx, Function.ExportOther, Function.SearchFull, Function.Projects, Function.QvPhoto, Function.Trip,
			Function.ExtentedTrackEditing, Function.EditDefaultStyle, Function.GoogleMaps, Function.TravelExpenses, Function.PoisAlongRoute,
			Function.OfflineElevations, Function.Stau
		};

		public bool IsAllowed(string moduleid)
		{
			return !this.ModuleBlackList.Contains(moduleid);
		}

		public bool IsAllowed(Function function)
		{
			return !FunctionBlackList.Contains(function);
		}

		public bool IsControlVisible(Function function)
		{
			return true;
		}

		/// <summary>
		/// Shows the name only, without the expiry text the other mobile editions add.
		/// </summary>
		public override string ToString()
		{
			return this.Name;
		}
	}

	/// <summary>
	/// Sets no usage caps (int.MaxValue) but blocks editing, routing, import and similar functions.
	/// QvArticleNo is never assigned and reads null.
	/// </summary>
	public class LanraviaViewer : IVersion
	{
		public string Name { get { return "DrasaZa X Viewer"; } }
		public string QvArticleNo { get; }
		public Module Module { get; set; }

		public string SplashImage { get { return "lanravia1_logo_weiss.png"; } }

		private List<string> ModuleBlackList { get; } = new List<string>();
		private List<Function> FunctionBlackList { get; } = new List<Function>()
		{
			Function.ExportOther, Function.OnlinePoiLayer, Function.WriteableDbs,
			Function.EditInMap, Function.EditInMap2, Function.PM, Function.Search,
			Function.Print, Function.PlanningRts, Function.Routing, Function.GpsSendReceive,
			Function.ImportGpx, Function.ImportOther, Function.MapExport, Function.PlanningTrsWps,
			Function.DownloadTours, Function.DownloadMaps, Function.GpsOnline, Function.Navi,
			Function.Live, Function.Connections, Function.Projects, Function.MultiMapwindows,
			Function.NetDrop, Function.CalibrateMaps, Function.QmvrCompiler, Function.Multitracking,
			Function.Roadbookeditor, Function.ShapeFormat, Function.Drawings, Function.RouteOptimization,
			Function.Traffic, Function.DemShader, Function.QvPhoto
		};

		public bool IsAllowed(string moduleid)
		{
			return !this.ModuleBlackList.Contains(moduleid);
		}

		public int MaxCountDbs { get { return int.MaxValue; } }
		public int MaxCountPoicatsVisible { get { return int.MaxValue; } }
		public int MaxCountMapsOpen { get { return int.MaxValue; } }

		public bool IsAllowed(Function function)
		{
			return !FunctionBlackList.Contains(function);
		}

		public bool IsControlVisible(Function function)
		{
			return true;
		}

		public override string ToString()
		{
			return this.Name;
		}
	}
}
