/*
 * Holds one account's server address, credentials and tokens. The address is forced to start with
 * the https scheme. A stored password is dropped as soon as a non-empty auth token is assigned.
 * Two logins are equal when their server address and username match, and the tokens and password
 * play no part in equality.
 */
using Galsatec.Settings;
using System;

namespace Galsatec.Models
{
    public class GalsatecLogin
    {
        public string DisplayName { get; set; }
        public string ServerAddress { get; }
        public string Username { get; set; }
        public string Password { get; protected set; }
        public string RefreshToken { get; set; }

        private string authToken;
        /// <summary>
        /// Assigning null or an empty string keeps any existing password.
        /// </summary>
        public string AuthToken { 
            get => authToken; 
            set
            {
                authToken = value;
                if(authToken is not null && authToken.Length > 0)
                    Password = null;
            }
        }

        /// <summary>
        /// Password is cleared explicitly because assigning a null AuthToken does not clear it.
        /// </summary>
        public void ClearAuthenticationDetails()
        {
            Username = null;
            DisplayName = null;
            RefreshToken = null;
            AuthToken = null;
            Password = null;
        }

        public GalsatecLogin(string serverAddress, string username, string password)
        {
            var uriScheme = Uri.UriSchemeHttps + "://";
            if (String.IsNullOrEmpty(serverAddress))
            {
                ServerAddress = String.Empty;
            }
            else if (!serverAddress.Trim().StartsWith(uriScheme))
            {
                ServerAddress = uriScheme + serverAddress;
            }
            else
            {
                ServerAddress = serverAddress;
            }
            Username = username;
            Password = password;
            DisplayName = String.Empty;
            // A null token here leaves the password just set in place.
            AuthToken = null;
            RefreshToken = null;
        }

        /// <summary>
        /// The password appears only as a mask, and the tokens appear shortened by the helpers
        /// below.
        /// </summary>
        public override string ToString()
        {
            return ("GalsatecLogin{" +
                "\n  ServerAddress=" + ServerAddress +
                "\n  UserName=" + Username +
                "\n  Password=" + (Password != null ? "******" : null) +
                "\n  DisplayName=" + DisplayName +
                "\n  AuthToken=" + GetDisplayAuthToken() +
                "\n  RefreshToken=" + GetDisplayRefreshToken() +
                "\n}") ?? "<empty>";
        }

        /// <summary>
        /// Shows the first 10 characters and the last 10 characters around "..."; for example, a
        /// 30-character token shows characters 0 to 9 and 20 to 29.
        /// </summary>
        protected string GetDisplayAuthToken()
        {
            string displayAuthToken = "<empty>";
            if (AuthToken != null && AuthToken.Length > 0)
            {
                displayAuthToken = AuthToken.Substring(0, 10) + "..." + AuthToken.Substring(AuthToken.Length - 10, 10);
            }
            return displayAuthToken;
        }

        protected string GetDisplayRefreshToken()
        {
            string displayAuthToken = "<empty>";
            if (RefreshToken != null && RefreshToken.Length > 0)
            {
                displayAuthToken = RefreshToken.Substring(0, 10) + "..." + RefreshToken.Substring(RefreshToken.Length - 10, 10);
            }
            return displayAuthToken;
        }

        /// <summary>
        /// Any object that is not a GalsatecLogin compares unequal; a GalsatecLogin goes to the
        /// typed overload.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is null)
                return false;

            GalsatecLogin fl = obj as GalsatecLogin;
            if (fl is null)
                return false;
            else
                return Equals(fl);
        }

        /// <summary>
        /// The non-short-circuit &amp; evaluates both comparisons, and string == treats two nulls
        /// as equal.
        /// </summary>
        public bool Equals(GalsatecLogin other)
        {
            if (other is null)
                return false;

            // note also checks for null
            return ((ServerAddress == other.ServerAddress) &
                    (Username == other.Username));
        }

        /// <summary>
        /// Uses the same two fields as Equals, so equal logins hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            // also protects against null fields
            return (ServerAddress?.GetHashCode() ?? 0) ^ (Username?.GetHashCode() ?? 0);
        }
    }
}
