using System;
using Dropbox.Api;
using Xamarin.Forms;

namespace RCLiPoLog
{
    /// <summary>
    /// The Dropbox sign-in page. Its WebView opens Dropbox's authorize address; when Dropbox
    /// redirects back with a token, the token is kept in the options, OnAuthenticated is raised
    /// and the page closes itself.
    /// </summary>
    public class DropBoxService : ContentPage
    {
        // The app key registered with Dropbox goes here; the redirect address must match the one
        // registered with that key.
        const string AppKey = "DROPBOX-APP-KEY-PLACEHOLDER";
        const string RedirectUri = "https://localhost/rclipolog-auth";

        public event Action OnAuthenticated;

        readonly WebView webView = new WebView { HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand };
        string state;
        // Kept apart from the options too, as a restore or an import may replace the options.
        string accessToken = Data.options.DropboxToken;

        public DropBoxService()
        {
            Title = "Dropbox";
            webView.Navigating += OnNavigating;
            Content = webView;
        }

        /// <summary>
        /// Each showing starts a fresh sign-in with a new state value.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            state = Guid.NewGuid().ToString("N");
            webView.Source = DropboxOAuth2Helper.GetAuthorizeUri(OAuthResponseType.Token, AppKey, RedirectUri, state).ToString();
        }

        /// <summary>
        /// Only the redirect address is handled: its fragment carries the token, which is kept when
        /// the state matches the one sent.
        /// </summary>
        async void OnNavigating(object sender, WebNavigatingEventArgs e)
        {
            if (!e.Url.StartsWith(RedirectUri, StringComparison.OrdinalIgnoreCase)) return;
            e.Cancel = true;
            try
            {
                OAuth2Response result = DropboxOAuth2Helper.ParseTokenFragment(new Uri(e.Url));
                if (result.State != state || string.IsNullOrEmpty(result.AccessToken)) return;
                Data.options.DropboxToken = accessToken = result.AccessToken;
                Data.SaveOptions();
            }
            catch (ArgumentException) { return; }
            OnAuthenticated?.Invoke();
            await Navigation.PopAsync();
        }

        public bool IsAccessTokenSet() => !string.IsNullOrEmpty(accessToken);

        public string GetAccessToken() => accessToken;

        public void ClearAccessToken()
        {
            Data.options.DropboxToken = accessToken = string.Empty;
            Data.SaveOptions();
        }
    }
}
