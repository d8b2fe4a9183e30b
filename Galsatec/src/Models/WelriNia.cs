/*
 * Represents one entry of a services dictionary, holding its title, icon, access type and any
 * linked account. ServicesForServicesDictionary walks the dictionary's keys and builds an entry
 * through the private constructor for each value that is itself a dictionary. It keeps only
 * entries with a non-blank id and logs a warning for every key it skips.
 */
using Galsatec.Logging;
using Galsatec.Utils;
using System.Collections.Generic;
using System.Text;

namespace Galsatec.Models
{
    public class WelriNia
    {
        public string ServiceId { get; private set; }
        public string Title { get; private set; }
        public string IconName { get; private set; }
        public string AccessType { get; private set; }
        public string AccountDisplayName { get; private set; }
        public string AccountEmailAddress { get; private set; }
        public bool IsLinked { get; private set; }
        public bool IsEnabled { get; private set; }
        public bool IsValid { get; private set; }
        public bool IsUserLinkable
        {
            // True only when the service is valid and enabled and the access type is exactly
            // "user". A null access type, which is left when extra is missing, gives false.
            get { return (IsValid && IsEnabled && AccessType == "user"); }
        }

        private WelriNia(Dictionary<string, object> serviceDictionary)
        {
            ParseDictionary(serviceDictionary);
        }

        public override string ToString()
        {
            return $"Service{{IsUserLinkable:{IsUserLinkable}, IsLinked:{IsLinked}, ServiceId:{ServiceId}, Title:{Title}}}";
        }

        private void ParseDictionary(Dictionary<string, object> serviceDictionary)
        {
            IsEnabled = serviceDictionary.GetBoolean("enabled");
            IconName = serviceDictionary.GetString("icon");
            ServiceId = serviceDictionary.GetString("id");
            Title = serviceDictionary.GetString("title");

            // Parse the "extra" sub-dictionary for account info.
            var extraDictionary = serviceDictionary.GetDictionary("extra");
            if (extraDictionary != null)
            {
                AccessType = extraDictionary.GetString("access_type");

                var accountDictionary = extraDictionary.GetDictionary("account");
                if (accountDictionary != null)
                {
                    // The mere presence of an account dictionary marks the service as linked, even
                    // if its display name or email is missing.
                    IsLinked = true;
                    AccountDisplayName = accountDictionary.GetString("display_name");
                    AccountEmailAddress = accountDictionary.GetString("email_address");
                }
            }

            // An id made only of whitespace also counts as invalid, not just a null or empty one.
            IsValid = !string.IsNullOrWhiteSpace(ServiceId);
        }

        // =========================================================================
        // MARK: Static Methods
        // =========================================================================

        public static List<WelriNia> ServicesForServicesDictionary(Dictionary<string, object> servicesDictionary)
        {
            List<WelriNia> result = new List<WelriNia>();

            // The result follows the dictionary's key enumeration order. The key itself appears
            // only in log messages; the service id comes from the entry's own "id" field.
            var serviceKeys = servicesDictionary.Keys;
            foreach (var serviceKey in serviceKeys)
            {
                var serviceDictionary = servicesDictionary.GetDictionary(serviceKey);
                if (serviceDictionary == null)
                {
                    Logger.w("WelriNia[PARSE]: Failed to extract metadata for key '" + serviceKey + "'");
                    continue;
                }

                var service = new WelriNia(serviceDictionary);
                if (!service.IsValid)
                {
                    Logger.w("WelriNia[PARSE]: Invalid metadata for key '" + serviceKey + "'");
                    continue;
                }

                result.Add(service);
            }

            return result;
        }
    }
}
