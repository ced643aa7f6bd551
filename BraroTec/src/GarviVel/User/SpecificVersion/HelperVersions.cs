/*
 * Builds the IVersion that matches a licence module and compares two versions. The list of all
 * versions and the fallback version both come from the OEM configuration on AccountManager.
 */
namespace GarviVel.User.SpecificVersion
{
	using System;
	using System.Collections.Generic;
	using LanraviaApp = BraroTec.License.AccountManager;
	using LanraVia;

	public class HelperVersions
	{
		public delegate void VersionChangedDelegate(IVersion version);

		public static List<IVersion> AllLanraviaVersions
        {
			get { return LanraviaApp.OemConfig.AllLanraviaVersions; }
        }


		public static IVersion Create(Module qvxmodule)
		{
			if (qvxmodule != null)
			{
				List<Type> types = new List<Type>();
				types.Add(typeof(LanraviaDemo));
				types.Add(typeof(LanraviaPUDemoExtension));
				types.Add(typeof(LanraviaStandard));
				types.Add(typeof(LanraviaPU));
				types.Add(typeof(LanraviaBasicMaintenance));
				types.Add(typeof(LanraviaStandardMaintenance));
				types.Add(typeof(LanraviaPUMaintenance));

				// Each candidate type is instantiated and its article number compared with the
				// module's. The first match gets the module attached and is returned; a null
				// module or no match returns OemConfig.None.
				foreach (Type t in types)
				{
					IVersion v = (IVersion)Activator.CreateInstance(t);
					if (Modules.IsSameArticle(v.QvArticleNo, qvxmodule.QvArticleNo))
					{
						v.Module = qvxmodule;
						return v;
					}
				}
			}
			return LanraviaApp.OemConfig.None;
		}

		public static bool IsSame(IVersion v1, IVersion v2)
		{
			if (v1 == null || v2 == null)
				return false;
			// Compares display text. Two LanraviaStandard instances with different modules
			// therefore count as the same, while editions that append expiry info differ when that
			// info differs.
			return v1.ToString() == v2.ToString();
		}

	}
}
