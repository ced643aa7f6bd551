/*
 * Wraps the in-app billing plugin for subscription products. Connect must succeed first, because
 * it sets the billing instance that GetProducts, GetMyProducts and Buy use. Each operation reports
 * a busy message to the progress delegate from the constructor and then a finishing status. On
 * failure the operation reports the exception text and returns null or false instead of throwing.
 * Dispose disconnects and releases the billing instance.
 */
using Plugin.InAppBilling;
using BraroTec.Helper;
using LanraVia;
using LanraVia.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace BraroTec.License
{
    internal class ShopWrapper : IDisposable
    {
        public string Status { get; private set; } 

        private IInAppBilling _current;
        private ReportProgressDelegate _progress;
        private bool _ok;

        public ShopWrapper(ReportProgressDelegate progress) 
        { 
            _progress = progress;            
        }

        /// <summary>
        /// Returns false when billing is unsupported, the connection fails or an exception occurs.
        /// The finally block reports Status as ok in every case, so a failure text appears with ok
        /// status.
        /// </summary>
        public async Task<bool> Connect()
        {
            try
            {
                Status = "";
                _progress("connecting", eReportStatus.busy);
                if (!CrossInAppBilling.IsSupported)
                {
                    Status = "InAppBilling not supported";
                    return false;
                }
                _current = CrossInAppBilling.Current;
                bool connected = await _current.ConnectAsync();
                if (!connected)
                {
                    Status = "We are offline or can't connect, try later";
                    return false;
                }
                _ok = true;
                return true;
            }
            catch (Exception ex)
            {
                Status = ex.Message;
            }  
            finally
            {
                _progress(Status, eReportStatus.ok);
            }

            return false;
        }

        private async Task Disconnect()
        {
            if (_current != null) await _current.DisconnectAsync();
            _current?.Dispose();
            _current = null;
        }
   
        /// <summary>
        /// Requests subscription details for the product ids listed in the OEM configuration. It
        /// returns null after any exception.
        /// </summary>
        public async Task<List<InAppBillingProduct>> GetProducts()
        {
            try
            {
                Status = "";
                _progress("getting products", eReportStatus.busy);
                string[] productIds = AccountManager.OemConfig.ShopProductIds;

                var items = await _current.GetProductInfoAsync(ItemType.Subscription, productIds);
                _progress(Status, eReportStatus.ok);
                return items.ToList();
            }
            catch (Exception ex)
            {
                _progress(ex.Message, eReportStatus.error);
                return null;
            }
        }

        /// <summary>
        /// Returns the store's subscription purchases for the current account, or null after an
        /// error.
        /// </summary>
        public async Task<List<InAppBillingPurchase>> GetMyProducts()
        {
            try
            {
                Status = "";
                _progress("Getting my subscriptions", eReportStatus.busy);
                var myproducts = await _current.GetPurchasesAsync(ItemType.Subscription);
                _progress(Status, eReportStatus.ok);
                return myproducts.ToList();
            }
            catch (Exception ex)
            {
                _progress(ex.Message, eReportStatus.error);
                return null;
            }
        }

        public async Task<InAppBillingPurchase> Buy(string productid)
        {
            try
            {
                Status = "";
                _progress("Subscribing " + productid, eReportStatus.busy);
                var purchase = await _current.PurchaseAsync(productid, ItemType.Subscription);
                // A non-null purchase is finalized by its id before it is returned to the caller.
                if (purchase != null) await _current.FinalizePurchaseAsync(new[] { purchase.Id });
                _progress(Status, eReportStatus.ok);
                return purchase;
            }
            catch (Exception ex)
            {
                // This exact store error text is reported as the localized cancelled message with
                // notConnected status. Any other exception text is reported as an error.
                if (ex.Message == "The operation couldn’t be completed. (SKErrorDomain error 2.)") _progress(AppResources.TextCancelled, eReportStatus.notConnected);              
                else _progress(ex.Message, eReportStatus.error);
                return null;
            }
        }

        /// <summary>
        /// This is async void, so callers cannot await the disconnect to finish.
        /// </summary>
        public async void Dispose()
        {
            await Disconnect();
        }
    }
}
