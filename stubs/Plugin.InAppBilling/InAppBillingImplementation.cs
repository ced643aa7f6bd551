// Stand-in for Plugin.InAppBilling: the store itself. Unpaid: no purchase is held and buying
// fails, unless a test has set purchases with SetTestPurchases.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Plugin.InAppBilling
{
	public class InAppBillingImplementation : IInAppBilling
	{
		static List<InAppBillingPurchase> _testPurchases = new List<InAppBillingPurchase>();

		/// <summary>
		/// For tests only: the purchases the store then holds (buying one of these products gives
		/// it); called with none, the store is unpaid again.
		/// </summary>
		public static void SetTestPurchases(params InAppBillingPurchase[] purchases)
		{
			_testPurchases = new List<InAppBillingPurchase>(purchases);
		}

		bool _connected;

		public Task<bool> ConnectAsync(bool enablePendingPurchases = true)
		{
			_connected = true;
			return Task.FromResult(true);
		}

		public Task DisconnectAsync()
		{
			_connected = false;
			return Task.CompletedTask;
		}

		/// <summary>
		/// Each product asked for, named by its id; the stand-in knows no price.
		/// </summary>
		public Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(ItemType itemType, params string[] productIds)
		{
			CheckConnected();
			var products = (productIds ?? new string[0]).Select(id => new InAppBillingProduct
			{
				ProductId = id,
				Name = id,
				Description = "Store stand-in",
				LocalizedPrice = "-"
			});
			return Task.FromResult(products.ToList().AsEnumerable());
		}

		public Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType)
		{
			CheckConnected();
			return Task.FromResult(_testPurchases.ToList().AsEnumerable());
		}

		public Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType, string obfuscatedAccountId = null, string obfuscatedProfileId = null)
		{
			CheckConnected();
			var purchase = _testPurchases.FirstOrDefault(p => p.ProductId == productId);
			if (purchase == null)
				throw new InAppBillingPurchaseException("The store stand-in sells nothing: purchase of " + productId + " failed");
			return Task.FromResult(purchase);
		}

		public Task<IEnumerable<(string Id, bool Success)>> FinalizePurchaseAsync(params string[] transactionIdentifier)
		{
			CheckConnected();
			var result = (transactionIdentifier ?? new string[0]).Select(id => (id, _testPurchases.Any(p => p.Id == id)));
			return Task.FromResult(result.ToList().AsEnumerable());
		}

		void CheckConnected()
		{
			if (!_connected)
				throw new InAppBillingPurchaseException("Not connected to the store");
		}

		public void Dispose()
		{
			_connected = false;
		}
	}
}
