/*
 * Keeps a static registry of IAllowableFunction objects and passes a version to each one through
 * CheckAllowed. It also maps data types to Function values and asks AccountManager.ActualVersion
 * whether they are allowed.
 */
namespace GarviVel.User.SpecificVersion
{
	using LanraVia;
	using static LanraVia.Db.EnumsConsts;
	using System;
	using System.Collections.Generic;

	public class AllowableFunctions
	{
		public const string NOTALLOWEDPREFIX = "*";

		private static List<IAllowableFunction> _all = new List<IAllowableFunction>();

		public static void Add(IAllowableFunction function)
		{
			// Duplicates are skipped, so a registered object is updated only once per CheckAllowed
			// call.
			if (!_all.Contains(function))
				_all.Add(function);
		}

		public static void CheckAllowed(IVersion version)
		{
			foreach (IAllowableFunction f in _all)
				f.SetAllowed(version);
		}

		public static Function DatatypeToFunction(eDatatypes dt)
		{
			switch (dt)
			{
				case eDatatypes.Project:
					return Function.Projects;
				case eDatatypes.Drawing:
					return Function.Drawings;
			}
			return Function.None;
		}

		/// <summary>
		/// Types other than Project and Drawing map to Function.None, so the answer depends on how
		/// the current version treats None.
		/// </summary>
		public static bool IsDatatypeAllowed(eDatatypes dt)
		{
			Function fu = DatatypeToFunction(dt);
			return BraroTec.License.AccountManager.ActualVersion.IsAllowed(fu);
		}
	}
}
