// Stand-in for the in-app billing plugin (Plugin.InAppBilling, Google Play billing): connects, and every purchase
// answers unpaid (the store returns no purchase) unless a test's own call puts the product in Owned or AlreadyOwned.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Plugin.InAppBilling
{
    public enum ItemType { InAppPurchase, Subscription }

    public enum PurchaseState { Purchased }

    public enum PurchaseError { AlreadyOwned }

    /// <summary>
    /// A purchase the store reports.
    /// </summary>
    public class InAppBillingPurchase
    {
        public string PurchaseToken { get; set; }
        public PurchaseState State { get; set; }
    }

    /// <summary>
    /// A purchase the store refused, with the reason.
    /// </summary>
    public class InAppBillingPurchaseException : Exception
    {
        public InAppBillingPurchaseException(PurchaseError error) : base("Purchase error: " + error)
        {
            PurchaseError = error;
        }

        public PurchaseError PurchaseError { get; }
    }

    /// <summary>
    /// The billing service of the store.
    /// </summary>
    public interface IInAppBilling : IDisposable
    {
        Task<bool> ConnectAsync(bool enablePendingPurchases = true);
        Task DisconnectAsync();
        Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType, string obfuscatedAccountId = null, string obfuscatedProfileId = null, string subOfferToken = null);
        Task<IEnumerable<(string Id, bool Success)>> FinalizePurchaseAsync(params string[] transactionIdentifier);
    }

    /// <summary>
    /// Gives the billing service.
    /// </summary>
    public static class CrossInAppBilling
    {
        static IInAppBilling current;

        public static IInAppBilling Current => current ?? (current = new InAppBillingStandIn());

        public static void Dispose()
        {
            current?.Dispose();
            current = null;
        }
    }

    /// <summary>
    /// The stand-in store: no payment is ever taken, so a purchase answers null (aborted) unless a test has added
    /// the product id to Owned (answers Purchased) or AlreadyOwned (refused with PurchaseError.AlreadyOwned).
    /// </summary>
    public class InAppBillingStandIn : IInAppBilling
    {
        /// <summary>
        /// Test-only: product ids whose purchase answers Purchased. Nothing but a test adds to it.
        /// </summary>
        public static readonly HashSet<string> Owned = new HashSet<string>();
        /// <summary>
        /// Test-only: product ids whose purchase is refused as already owned. Nothing but a test adds to it.
        /// </summary>
        public static readonly HashSet<string> AlreadyOwned = new HashSet<string>();

        public Task<bool> ConnectAsync(bool enablePendingPurchases = true) => Task.FromResult(true);

        public Task DisconnectAsync() => Task.CompletedTask;

        public Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType, string obfuscatedAccountId = null, string obfuscatedProfileId = null, string subOfferToken = null)
        {
            if (AlreadyOwned.Contains(productId))
                throw new InAppBillingPurchaseException(PurchaseError.AlreadyOwned);
            return Task.FromResult(Owned.Contains(productId) ? NewPurchase() : null);
        }

        public Task<IEnumerable<(string Id, bool Success)>> FinalizePurchaseAsync(params string[] transactionIdentifier)
        {
            return Task.FromResult(transactionIdentifier.Select(t => (t, true)));
        }

        static InAppBillingPurchase NewPurchase()
        {
            return new InAppBillingPurchase { PurchaseToken = Guid.NewGuid().ToString("N"), State = PurchaseState.Purchased };
        }

        public void Dispose()
        {
        }
    }
}
