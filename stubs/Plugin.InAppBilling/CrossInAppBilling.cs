// Stand-in for Plugin.InAppBilling (the app store): the members the app calls. The store answers
// unpaid: it lists the products asked for, holds no purchase and every purchase fails. Only a
// test's own call (InAppBillingImplementation.SetTestPurchases) puts a purchase into it.
using System;

namespace Plugin.InAppBilling
{
	public static class CrossInAppBilling
	{
		static readonly Lazy<IInAppBilling> _implementation = new Lazy<IInAppBilling>(() => new InAppBillingImplementation());

		public static bool IsSupported => true;

		public static IInAppBilling Current => _implementation.Value;
	}
}
