/*
 * Shows a scanned NFC tag's id with the battery or model it is assigned to, and offers an in-app
 * purchase that turns on the tagging feature. The page shares state through the static Data class.
 * OnAppearing registers OnTagID as Data.tempTagCallback so later scans update this page, and it
 * sets the page-open and callback flags. A successful purchase saves options, refreshes the button
 * from Data.tagsActivated and finalizes the transaction.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Plugin.InAppBilling;

namespace RCLiPoLog {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NFCHelpPage : ContentPage {

        /// <summary>
        /// Holds the id passed to the constructor; it is only read in OnAppearing, to decide
        /// whether to set Data.disableTagCallback.
        /// </summary>
        private string newTagID;

        public NFCHelpPage(string tagID = null) {
            InitializeComponent();

            if (Device.RuntimePlatform == Device.iOS) {
                IconImageSource = "nfc";
            }

            Title = "NFC";

            if (!string.IsNullOrEmpty(tagID)) {
                newTagID = tagID;
                // Runs after InitializeComponent, so the tagID and assignedTo labels already exist
                // when OnTagID fills them.
                OnTagID(tagID);
            }
        }

        protected override void OnAppearing() {
            base.OnAppearing();

            // Registered again on every appearance, so a scan while this page is open is routed to
            // OnTagID.
            Data.tempTagCallback = OnTagID;
            Data.NFCPageOpen = true;

            nfcDisabled.IsVisible = Data.NFCEnabled == false;

            // Disable purchase button if tagging feature already activated
            purchaseButton.IsEnabled = Data.tagsActivated == false;
            if (Data.tagsActivated) {
                purchaseButton.Text = "Already purchased";
            } else if (!string.IsNullOrEmpty(newTagID)) {
                // Set only when no activation exists yet and the page was opened with a tag id; a
                // successful purchase sets it back to false.
                Data.disableTagCallback = true;
            }

        }

        protected async void OnPurchase(object sender, EventArgs e) {
            string productId = Data.productNFCTag;

            var billing = CrossInAppBilling.Current;
            try {
                var connected = await billing.ConnectAsync(true);
                if (!connected) {
                    await DisplayAlert("NFC", "Purchase: could not connect.", Data.Translate("OK"));
                    // This return still runs the finally block's DisconnectAsync, but it skips the
                    // CrossInAppBilling.Dispose call below.
                    return;
                }

                var purchase = await billing.PurchaseAsync(productId, ItemType.InAppPurchase);

                //possibility that a null came through.
                if (purchase == null) {
                    await DisplayAlert("NFC", "Purchase: aborted.", Data.Translate("OK"));
                } else {

                    var token = purchase.PurchaseToken;

                    if (purchase.State == PurchaseState.Purchased) {

                        Data.GenerateNFCActiveString();
                        Data.SaveOptions();

                        // Disable purchase button if tagging feature already activated
                        purchaseButton.IsEnabled = Data.tagsActivated == false;
                        Data.disableTagCallback = false;

                        if (Data.tagsActivated) {
                            purchaseButton.Text = "Purchased. Thanks!";
                        }

                        // Reached only for the Purchased state, after the options are saved;
                        // aborted or other states are never finalized here.
                        await billing.FinalizePurchaseAsync(new string[] { token });
                    }
                }

            } catch (Exception) {
                //Something bad has occurred, this could be throwing an exception saying you are not connected this is why we are in a try catch and swallowing the exception
            } finally {
                await billing.DisconnectAsync();
            }

            CrossInAppBilling.Dispose();
        }
        public void OnTagID(string id) {
            tagID.Text = id;

            // Both lookups run, but the battery result wins: if one id is on battery "A" and model
            // "B", the label reads "Assigned to battery: A".
            string b = GetBatteryFromTag(id);
            string m = GetModelFromTag(id);

            if (!string.IsNullOrEmpty(b)) {
                assignedTo.Text = "Assigned to battery: " + b;
            } else if (!string.IsNullOrEmpty(m)) {
                assignedTo.Text = "Assigned to model: " + m;
            } else {
                assignedTo.Text = "Tag unassigned.";
            }
        }

        /// <summary>
        /// Linear scan that returns the first battery whose TagID equals the id, or null when none
        /// matches.
        /// </summary>
        protected string GetBatteryFromTag(string id) {
            foreach (Battery bat in Data.GetBatteries()) {
                if (bat.TagID == id) {
                    return bat.Name;
                }
            }
            return null;
        }

        protected string GetModelFromTag(string id) {
            foreach (Model m in Data.GetModels()) {
                if (m.TagID == id) {
                    return m.Name;
                }
            }
            return null;
        }
    }
}
