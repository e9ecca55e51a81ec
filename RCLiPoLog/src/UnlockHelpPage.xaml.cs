/*
 * Sells a one-time in-app unlock of the free edition from a Xamarin.Forms page. On appearing, the
 * purchase button is disabled when Data.Unlocked is already true. Tapping the button connects to
 * the store's billing service and requests the product. A Purchased result or an AlreadyOwned
 * error calls Data.GenerateUnlockActiveString, then Data.SaveOptions, and the button is refreshed
 * from Data.Unlocked. The billing connection is closed in finally, then the shared billing
 * instance is disposed.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Plugin.InAppBilling;

namespace RCLiPoLog
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UnlockHelpPage : ContentPage
    {
        public UnlockHelpPage()
        {
            InitializeComponent();
            Title = Data.Translate("FreeEdition");
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Don't allow unlocking twice.
            purchaseButton.IsEnabled = !Data.Unlocked;
            if (Data.Unlocked)
            {
                purchaseButton.Text = "Already purchased";
            }
        }

        /// <summary>
        /// All exceptions are caught inside, so this async void handler never surfaces an error; a
        /// generic failure leaves the page silently unchanged.
        /// </summary>
        protected async void OnPurchase(object sender, EventArgs e)
        {
            var billing = CrossInAppBilling.Current;
            try
            {
                var productId = Data.productFreeUnlock;
                var connected = await billing.ConnectAsync(true);
                // This early return still runs the finally disconnect, but it skips the
                // CrossInAppBilling.Dispose call placed after the try block.
                if (!connected)
                {
                    await DisplayAlert(Data.Translate("FreeEdition"), "Purchase: could not connect.", Data.Translate("OK"));
                    return;
                }

                //try to purchase item
                var purchase = await billing.PurchaseAsync(productId, ItemType.InAppPurchase);
                if (purchase == null)
                {
                    await DisplayAlert(Data.Translate("FreeEdition"), "Purchase: aborted.", Data.Translate("OK"));
                }
                else
                {
                    var token = purchase.PurchaseToken;
                    // Only the Purchased state unlocks; any other state leaves the button
                    // unchanged and the token unfinalized.
                    if (purchase.State == PurchaseState.Purchased)
                    {
                        // The unlock is generated and saved before FinalizePurchaseAsync, so it is
                        // already stored if finalizing throws into the generic catch.
                        Data.GenerateUnlockActiveString();
                        Data.SaveOptions();
                        purchaseButton.IsEnabled = !Data.Unlocked;
                        if (Data.Unlocked)
                        {
                            purchaseButton.Text = "Purchased. Thanks!";
                        }

                        await billing.FinalizePurchaseAsync(token);
                    }
                }
            }
            catch (InAppBillingPurchaseException ex)
            {
                // Specific error returned by "PurchaseAsync".
                if (ex.PurchaseError == PurchaseError.AlreadyOwned)
                    {
                        // User already has this item so count as success
                        Data.GenerateUnlockActiveString();
                        // This mirrors the success path but skips finalizing, since no purchase
                        // token is available here.
                        Data.SaveOptions();
                        purchaseButton.IsEnabled = !Data.Unlocked;
                        if (Data.Unlocked)
                        {
                            purchaseButton.Text = "Purchased. Thanks!";
                        }
                    }
            }
            catch (Exception)
            {
                // Exception while purchasing e.g. security exception if tampered data.
            }
            finally
            {
                //Disconnect, regardless if purchase has suceeded.
                await billing.DisconnectAsync();
            }
            // All done
            CrossInAppBilling.Dispose();
        }
    }
}
