/*
 * Declares status enums for licensing: whether a module may be used and why not, the state of a
 * shop order, the activation state of a module, and the state of an activation record.
 */
using LanraVia;
using LanraVia.User;
using GarviVel.User.Licenses;
using GarviVel.User.SpecificVersion;
using System.Reflection;

namespace GarviVel.User
{
	[Obfuscation(Exclude = true)]
	enum ModuleUsageAllowed
	{
		Yes,
		NoLanraviaLicense,
		NoLicenseFound,
		NoLicenseForModuleFound,
		ModuleNotActivated,
		ModuleNotReadyToUse,
		DeniedByActualVersion,
		ModuleIsExpired
	}
	[Obfuscation(Exclude = true)]
	enum ShopStatus
	{
		Ordered,
		Payed,
		Imported,
		Locked,
		Storno,
		unknown
	}
	[Obfuscation(Exclude = true)]
	public enum ModuleActivationStatus
	{
		NotActivated,
		Activated,
		Available,
		NotAvailable,
		Waiting,
		Useless,
		/// <summary>
		/// The negative values mark error outcomes and sit apart from the states numbered upward
		/// from 0.
		/// </summary>
		Error = -1,
		ErrorDb = -2,
		ErrorUnknownSerialNo = -3,
		ErrorArticleNoMismatch = -4,
		ErrorOtherClient = -5

	}
	namespace Licenses
	{


		public enum ActivationRecordStatus
		{
			Activated, 
			/// <summary>
			/// Deactivated has the explicit value 6, while Activated takes 0.
			/// </summary>
			Deactivated = 6, 
		}
	}
}
