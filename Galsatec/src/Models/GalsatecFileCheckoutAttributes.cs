/*
 * Holds a file's checkout state, parsed from the "checkout" object inside a file's "extra"
 * metadata. A checkout with no user name is treated as the current user's own, and one with a user
 * name as another user's. The current-user flag can also be set locally.
 */
using Galsatec.Utils;
using System;
using System.Collections.Generic;
using System.Text;

namespace Galsatec.Models
{
    public class GalsatecFileCheckoutAttributes
    {
        private bool _isCheckedOutByCurrentUser;

        public bool IsCheckedOut { get; private set; }
        public DateTime Date { get; private set; }
        public string UserName { get; private set; }
        public string DisplayName { get; private set; }

        /// <summary>
        /// This is an optimistic value used to quickly update the UI without waiting
        /// for the server. 
        /// </summary>
        public bool IsCheckedOutByCurrentUser {
            get
            {
                return _isCheckedOutByCurrentUser;
            }
            // Setting this also sets IsCheckedOut and stamps Date with the local time. UserName is
            // left unchanged, so setting true while a user name is present also makes
            // IsCheckedOutByOtherUser true.
            set 
            {
                IsCheckedOut = value;
                _isCheckedOutByCurrentUser = value;
                Date = DateTime.Now;
            }
        }

        /// <summary>
        /// True only for an active checkout that carries a user name.
        /// </summary>
        public bool IsCheckedOutByOtherUser { get { return IsCheckedOut && UserName != null; } }

        /// <summary>
        /// Starts from not-checked-out defaults, parses the extra info, then derives the
        /// current-user flag: the checkout must be active and have no user name.
        /// </summary>
        public GalsatecFileCheckoutAttributes(Dictionary<string, object> extraInfo)
        {
            this.IsCheckedOut = false;
            this.Date = DateTime.MinValue;
            this.UserName = null;
            this.DisplayName = null;

            this.parseExtraInfo(extraInfo);

            this._isCheckedOutByCurrentUser = IsCheckedOut && UserName == null;
        }

        /// <summary>
        /// A missing extra block or checkout object leaves the defaults unchanged. A missing "user"
        /// object leaves UserName null, which counts as the current user.
        /// </summary>
        private void parseExtraInfo(Dictionary<string, object> extraInfo)
        {
            if(extraInfo == null) { return; }

            var checkoutInfo = DictUtils.GetDictionary(extraInfo, "checkout");
            if(checkoutInfo == null) { return; }

            IsCheckedOut = DictUtils.GetBoolean(checkoutInfo, "active", false);
            Date = DictUtils.GetDate(checkoutInfo, "date", DateTime.MinValue);

            var user = DictUtils.GetDictionary(checkoutInfo, "user");
            if(user != null)
            {
                UserName = DictUtils.GetString(user, "name");
                DisplayName = DictUtils.GetString(user, "display_name");
            }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("GalsatecFileCheckoutAttributes{").Append(Environment.NewLine);
            sb.Append("  Active=").Append(IsCheckedOut).Append(Environment.NewLine);
            sb.Append("  Date=").Append(Date).Append(Environment.NewLine);
            sb.Append("  UserName=").Append(UserName).Append(Environment.NewLine);
            sb.Append("  DisplayName=").Append(DisplayName).Append(Environment.NewLine);
            sb.Append("  IsCheckedOutByCurrentUser=").Append(IsCheckedOutByCurrentUser).Append(Environment.NewLine);
            sb.Append("  IsCheckedOutByOtherUser=").Append(IsCheckedOutByOtherUser).Append(Environment.NewLine);
            sb.Append("}");

            return sb.ToString();
        }
    }
}
