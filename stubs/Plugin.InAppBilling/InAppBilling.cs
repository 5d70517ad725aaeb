// Stand-in for Plugin.InAppBilling (no registry here serves it): a store that answers unpaid. Only a test's own call lists
// a product with its price or lets payment go through.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Plugin.InAppBilling
{
    public static class CrossInAppBilling
    {
        public static InAppBillingImplementation Current { get; set; } = new InAppBillingImplementation();
    }

    public class InAppBillingImplementation
    {
        readonly List<InAppBillingProduct> products = new List<InAppBillingProduct>();
        readonly List<InAppBillingPurchase> purchases = new List<InAppBillingPurchase>();
        bool paymentGoesThrough;

        public void ListProduct(string productId, string localizedPrice) =>
            products.Add(new InAppBillingProduct { ProductId = productId, LocalizedPrice = localizedPrice });

        public void LetPaymentGoThrough() => paymentGoesThrough = true;

        /// <summary>
        /// Always reports a connection here, with no store behind it.
        /// </summary>
        public Task<bool> ConnectAsync(bool enablePendingPurchases) => Task.FromResult(true);

        public Task DisconnectAsync() => Task.CompletedTask;

        public Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType, string obfuscatedAccountId = null)
        {
            // Here a purchase fails with PaymentNotAllowed until LetPaymentGoThrough has been
            // called, then succeeds at once with a new GUID token; the plugin asks the platform
            // store instead.
            if (!paymentGoesThrough)
                throw new InAppBillingPurchaseException(PurchaseError.PaymentNotAllowed);
            var purchase = new InAppBillingPurchase { ProductId = productId, PurchaseToken = Guid.NewGuid().ToString(), State = PurchaseState.Purchased };
            purchases.Add(purchase);
            return Task.FromResult(purchase);
        }

        public Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType) => Task.FromResult(purchases.ToList().AsEnumerable());

        /// <summary>
        /// Only products added through ListProduct are found, whatever the item type.
        /// </summary>
        public Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(ItemType itemType, params string[] productIds) =>
            Task.FromResult(products.Where(p => productIds.Contains(p.ProductId)).ToList().AsEnumerable());

        public Task<bool> AcknowledgePurchaseAsync(string purchaseToken)
        {
            var purchase = purchases.FirstOrDefault(p => p.PurchaseToken == purchaseToken);
            if (purchase != null)
                purchase.IsAcknowledged = true;
            return Task.FromResult(purchase != null);
        }
    }

    public class InAppBillingProduct
    {
        public string ProductId { get; set; }
        public string LocalizedPrice { get; set; }
    }

    public class InAppBillingPurchase
    {
        public string ProductId { get; set; }
        public string PurchaseToken { get; set; }
        public PurchaseState State { get; set; }
        public bool IsAcknowledged { get; set; }
    }

    public enum ItemType { InAppPurchase }
    public enum PurchaseState { Purchased }
    public enum PurchaseError { GeneralError, AppStoreUnavailable, BillingUnavailable, PaymentInvalid, PaymentNotAllowed, UserCancelled }

    public class InAppBillingPurchaseException : Exception
    {
        public InAppBillingPurchaseException(PurchaseError error) : base(error.ToString())
        {
            PurchaseError = error;
        }

        public PurchaseError PurchaseError { get; }
    }
}
