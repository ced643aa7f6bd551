// Stand-in for Plugin.InAppBilling: the store interface and the types it answers with.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Plugin.InAppBilling
{
	public interface IInAppBilling : IDisposable
	{
		Task<bool> ConnectAsync(bool enablePendingPurchases = true);
		Task DisconnectAsync();
		Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(ItemType itemType, params string[] productIds);
		Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType);
		Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType, string obfuscatedAccountId = null, string obfuscatedProfileId = null);
		Task<IEnumerable<(string Id, bool Success)>> FinalizePurchaseAsync(params string[] transactionIdentifier);
	}

	public enum ItemType { InAppPurchase, InAppPurchaseConsumable, Subscription }

	public enum PurchaseState { Unknown, Purchased, Canceled, Refunded, Pending, Failed, Restored, Deferred, PaymentPending, Purchasing, FreeTrial }

	public class InAppBillingProduct
	{
		public string ProductId { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }
		public string LocalizedPrice { get; set; }
	}

	public class InAppBillingPurchase
	{
		public string Id { get; set; }
		public string ProductId { get; set; }
		public string PurchaseToken { get; set; }
		public PurchaseState State { get; set; }
		public DateTime TransactionDateUtc { get; set; }
	}

	/// <summary>
	/// Unlike the plugin's exception, this one carries no PurchaseError, so only its message tells
	/// one failure from another.
	/// </summary>
	public class InAppBillingPurchaseException : Exception
	{
		public InAppBillingPurchaseException(string message) : base(message)
		{
		}
	}
}
