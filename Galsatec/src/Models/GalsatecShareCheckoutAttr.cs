/*
 * Holds a share's checkout settings, read from a "checkout" dictionary nested inside the share's
 * extra data. The constructor first sets all three flags false and then parses. As a result, a
 * null extra or a missing checkout dictionary leaves every flag false.
 */
using Galsatec.Utils;
using System;
using System.Collections.Generic;
using System.Text;

namespace Galsatec.Models
{
    public class GalsatecShareCheckoutAttr
    {
        public bool Configured { get; private set; }
        public bool Enabled { get; private set; }
        public bool CurrentUserIsManager { get; private set; }

        public GalsatecShareCheckoutAttr(Dictionary<string, object> extraInfo)
        {
            Configured = false;
            Enabled = false;
            CurrentUserIsManager = false;
            parseExtraInfo(extraInfo);
        }

        private void parseExtraInfo(Dictionary<string, object> shareExtra)
        {
            if (shareExtra == null)
            {
                return;
            }

            var checkoutAttr = shareExtra.GetDictionary("checkout");
            if (checkoutAttr == null)
            {
                return;
            }

            // The server key "manage" maps to CurrentUserIsManager, and ToString prints it under
            // the label Manage.
            Configured = checkoutAttr.GetBoolean("configured");
            Enabled = checkoutAttr.GetBoolean("enabled");
            CurrentUserIsManager = checkoutAttr.GetBoolean("manage");
        }

        public override string ToString()
        {
            // Prints each field on its own line, using the platform newline.
            var stringBuilder = new StringBuilder("GalsatecShareCheckoutAttr{");
            stringBuilder.Append(Environment.NewLine);
            stringBuilder.Append("  Enabled=").Append(Enabled).Append(Environment.NewLine);
            stringBuilder.Append("  Configured=").Append(Configured).Append(Environment.NewLine);
            stringBuilder.Append("  Manage=").Append(CurrentUserIsManager).Append(Environment.NewLine);
            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }
    }
}
