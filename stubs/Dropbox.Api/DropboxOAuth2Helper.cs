// Stand-in for the Dropbox sign-in helper (Dropbox.Api): builds the authorize address and reads the token that the
// redirect address carries in its fragment.
using System;
using System.Collections.Generic;

namespace Dropbox.Api
{
    public enum OAuthResponseType { Token, Code }

    /// <summary>
    /// What the redirect address carried.
    /// </summary>
    public class OAuth2Response
    {
        public string AccessToken { get; internal set; }
        public string State { get; internal set; }
    }

    public static class DropboxOAuth2Helper
    {
        /// <summary>
        /// The address of the sign-in page that asks the user to allow the app.
        /// </summary>
        public static Uri GetAuthorizeUri(OAuthResponseType oauthResponseType, string clientId, string redirectUri = null, string state = null)
        {
            string query = "response_type=" + (oauthResponseType == OAuthResponseType.Token ? "token" : "code") + "&client_id=" + Uri.EscapeDataString(clientId);
            if (redirectUri != null)
                query += "&redirect_uri=" + Uri.EscapeDataString(redirectUri);
            if (state != null)
                query += "&state=" + Uri.EscapeDataString(state);
            return new Uri("https://www.dropbox.com/oauth2/authorize?" + query);
        }

        /// <summary>
        /// Reads access_token and state from the fragment of the redirect address; ArgumentException when it
        /// holds no token.
        /// </summary>
        public static OAuth2Response ParseTokenFragment(Uri redirectedUri)
        {
            var values = new Dictionary<string, string>();
            foreach (string pair in redirectedUri.Fragment.TrimStart('#').Split('&'))
            {
                string[] kv = pair.Split(new[] { '=' }, 2);
                if (kv.Length == 2)
                    values[kv[0]] = Uri.UnescapeDataString(kv[1].Replace('+', ' '));
            }
            if (!values.TryGetValue("access_token", out string token) || token.Length == 0)
                throw new ArgumentException("The redirect address holds no access token.", nameof(redirectedUri));
            values.TryGetValue("state", out string state);
            return new OAuth2Response { AccessToken = token, State = state };
        }
    }
}
