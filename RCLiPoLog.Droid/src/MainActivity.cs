using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Nfc;
using Android.OS;

namespace RCLiPoLog.Droid
{
    /// <summary>
    /// The app's only activity: it starts Forms and the app, and hands the ids of NFC tags read
    /// while it is open to the app.
    /// </summary>
    [Activity(Label = "RCLiPoLog", MainLauncher = true, LaunchMode = LaunchMode.SingleTop,
        ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize)]
    [IntentFilter(new[] { NfcAdapter.ActionTagDiscovered }, Categories = new[] { Intent.CategoryDefault })]
    public class MainActivity : global::Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            global::Xamarin.Forms.Forms.Init(this, savedInstanceState);
            LoadApplication(new App());
        }

        /// <summary>
        /// A tag read while the app is in front arrives here (single-top launch mode); its id goes
        /// to the app as upper-case hex, e.g. "04A1B2C3".
        /// </summary>
        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);

            if (intent?.Action != NfcAdapter.ActionTagDiscovered && intent?.Action != NfcAdapter.ActionTechDiscovered && intent?.Action != NfcAdapter.ActionNdefDiscovered)
                return;

            byte[] id = intent.GetByteArrayExtra(NfcAdapter.ExtraId) ?? (intent.GetParcelableExtra(NfcAdapter.ExtraTag) as Tag)?.GetId();
            if (id != null && id.Length > 0)
                Data.ProcessTagID(BitConverter.ToString(id).Replace("-", ""));
        }
    }
}
