/*
 * Defines the desktop editions as IVersion implementations, each identified by an article number.
 * LanraviaStandard blocks five functions and StandardMaintenance reuses that list. The demo and
 * the three Poweruser classes allow everything, LanraviaBasicMaintenance blocks a longer list, and
 * LanraviaNone allows only Function.Basic. LanraviaDemo also builds the demo licence module and a
 * ready-activated test instance.
 */
namespace GarviVel.User.SpecificVersion
{
	using static LanraVia.Db.EnumsConsts;
	using System;
	using System.Collections.Generic;

	public class LanraviaDemo : LanraviaPU
	{
		public const string DEMOARTICLENO = "QVXDEMO";
		public const string DEMONAME = "DrasaZa X Demoversion";

		/// <summary>
		/// Builds a single-use demo module valid for 25 days, whose serial embeds the hardware
		/// record id: 42 gives "hardware.id.42.a". It throws when the start time plus 26 days is
		/// already past, so a start 27 days ago fails and one 20 days ago passes.
		/// </summary>
		public static Module Create(int hardwarerecordid, DateTime starttime)
		{
			Module m = new Module
			{
				QvArticleNo = DEMOARTICLENO,
				Serial = "hardware.id." + hardwarerecordid.ToString() + ".a",
				Created = starttime,
				MaxUsage = 1,
				UsageDays = 25
			};
			if (starttime.AddDays(m.UsageDays + 1) < DateTime.Now)
				throw new Exception("Demo is not available any more, it was already activated and is expired now.");
			return m;
		}

		/// <summary>
		/// Starts today, so Create cannot throw here. The module is then marked as activated with
		/// an activation record created today.
		/// </summary>
		public static LanraviaDemo CreateTestDemo()
		{
			Module m = LanraviaDemo.Create(123, DateTime.Today);
			m.ActivationStatus = ModuleActivationStatus.Activated;
			m.Activation = new GarviVel.User.Licenses.ActivationRecord
            {
				Created = DateTime.Today
            };			
			return new LanraviaDemo
			{
				Module = m
			};
		}

		public override string Name { get { return DEMONAME; } }
		public override string QvArticleNo { get { return DEMOARTICLENO; } }

		public override string ToString()
		{
			// Module is read without a null check, so it must be set before ToString is called.
			return this.Name + string.Format(" ({0})", Module.ExpireInfo);
		}
	}

	public class LanraviaNone : IVersion
	{
		private List<string> ModuleBlackList { get; } = new List<string>();
		private List<Function> FunctionBlackList { get; } = new List<Function>() { };

		public string Name { get { return "DrasaZa X No licence"; } }
		public string QvArticleNo { get; }
		public string SplashImage { get { return "lanravia1_logo_weiss.png"; } }

		/// <summary>
		/// Defaults to an empty Module, so reading Module gives an object even when no licence
		/// exists.
		/// </summary>
		public Module Module { get; set; } = new Module();

		/// <summary>
		/// Blocks every module id; the block lists above are not consulted.
		/// </summary>
		public virtual bool IsAllowed(string moduleid)
		{
			return false;
		}
		/// <summary>
		/// Allows Function.Basic only, so Function.None is refused as well.
		/// </summary>
		public bool IsAllowed(Function function)
		{
			return function == Function.Basic;
		}
		public bool IsControlVisible(Function function)
		{
			return true;
		}

		public override string ToString()
		{
			return this.Name;
		}

		/// <summary>
		/// No usage caps apply to this edition.
		/// </summary>
		public int MaxCountDbs { get { return int.MaxValue; } }
		public int MaxCountPoicatsVisible { get { return int.MaxValue; } }
		public int MaxCountMapsOpen { get { return int.MaxValue; } }
	}

	/// <summary>
	/// Takes the maintenance article number but allows every module and function like LanraviaPU.
	/// </summary>
	public class LanraviaPUMaintenance : LanraviaStandardMaintenance
	{
		public override string Name { get { return "DrasaZa X Poweruser"; } }
		public override string QvArticleNo { get { return "S00411"; } }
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
			// Module must be set, because ExpireInfo is read without a null check.
			return this.Name + string.Format(" ({0})", Module.ExpireInfo);
		}
	}

	/// <summary>
	/// Derives from StandardMaintenance but overrides IsAllowed, so nothing is blocked.
	/// </summary>
	public class LanraviaPUDemoExtension : LanraviaStandardMaintenance
	{
		public override string Name { get { return "DrasaZa X Poweruser Demo extension"; } }
		public override string QvArticleNo { get { return "S07999"; } }
		public override string ToString()
		{
			return this.Name + string.Format(" ({0})", Module.ExpireInfo);
		}
		public override bool IsAllowed(string moduleid)
		{
			return true;
		}
		public override bool IsAllowed(Function function)
		{
			return true;
		}
	}

	public class LanraviaPU : LanraviaStandard
	{
		public override string Name { get { return "DrasaZa X Poweruser"; } }
		public override string QvArticleNo { get { return "S00401"; } }
		public override bool IsAllowed(string moduleid)
		{
			return true;
		}
		public override bool IsAllowed(Function function)
		{
			return true;
		}
	}

	/// <summary>
	/// Stands alone rather than deriving from LanraviaStandard, with a much longer block list but
	/// no usage caps.
	/// </summary>
	public class LanraviaBasicMaintenance : IVersion
	{
		private List<string> ModuleBlackList { get; } = new List<string>();
		private List<Function> FunctionBlackList { get; } = new List<Function>()
		{
			Function.ImportOther, Function.MapExport, Function.OnlinePoiLayer,
			Function.PlanningTrsWps, Function.DownloadTours, Function.DownloadMaps, Function.GpsOnline, Function.Navi,
			Function.Live, Function.Connections, Function.Projects, Function.MultiMapwindows,
			Function.NetDrop, Function.CalibrateMaps, Function.QmvrCompiler, Function.Multitracking,
			Function.Roadbookeditor, Function.ShapeFormat, Function.Drawings, Function.RouteOptimization,
			Function.Traffic, Function.DemShader, Function.QvPhoto
		};

		public string Name { get { return "DrasaZa X Basic"; } }
		public string QvArticleNo { get { return "S00409"; } }
		public string SplashImage { get { return "lanravia1_logo_weiss.png"; } }

		public Module Module { get; set; }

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

		public override string ToString()
		{
			// Module must be set, because ExpireInfo is read without a null check.
			return this.Name + string.Format(" ({0})", Module.ExpireInfo);
		}

		public int MaxCountDbs { get { return int.MaxValue; } }
		public int MaxCountPoicatsVisible { get { return int.MaxValue; } }
		public int MaxCountMapsOpen { get { return int.MaxValue; } }
	}

	/// <summary>
	/// Keeps LanraviaStandard's block list and unlimited caps, with the same Name. Only the article
	/// number and the expiry text in ToString differ.
	/// </summary>
	public class LanraviaStandardMaintenance : LanraviaStandard
	{
		public override string Name { get { return "DrasaZa X Standard"; } }
		public override string QvArticleNo { get { return "S00410"; } }

		public override string ToString()
		{
			return this.Name + string.Format(" ({0})", Module?.ExpireInfo);
		}
	}

	public class LanraviaStandard : IVersion
	{
		private List<string> ModuleBlackList { get; } = new List<string>();
		/// <summary>
		/// Private and read only by this class's IsAllowed. Subclasses that do not override
		/// IsAllowed inherit this list, and those that do override it bypass it.
		/// </summary>
		private List<Function> FunctionBlackList { get; } = new List<Function>()
		{
			Function.Multitracking, Function.Roadbookeditor, Function.ShapeFormat, Function.Drawings, Function.RouteOptimization,
		};

		public virtual string Name { get { return "DrasaZa X Standard"; } }
		public virtual string QvArticleNo { get { return "S00400"; } }

		public string SplashImage { get { return "lanravia1_logo_weiss.png"; } }

		public Module Module { get; set; }

		public virtual bool IsAllowed(string moduleid)
		{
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

		/// <summary>
		/// Returns the name only, so IsSame treats any two instances of this class as equal
		/// whatever their modules.
		/// </summary>
		public override string ToString()
		{
			return this.Name;
		}

		public int MaxCountDbs { get { return int.MaxValue; } }
		public int MaxCountPoicatsVisible { get { return int.MaxValue; } }
		public int MaxCountMapsOpen { get { return int.MaxValue; } }
	}
}
