/*
 * Turns one JSON profile document into read-only properties in a single constructor pass. Plain
 * fields come straight from top-level keys, while the services, scripts and security sections are
 * handed to WelriNia, Mashlet and the nested SecurityPolicy to build their own objects. When the
 * parser gives no dictionary, an empty one is used, so every lookup still has a dictionary to
 * read. As its last step, the constructor passes the process_filter section to
 * ProcessFilterManager, so building a profile also changes process filtering for the whole app.
 */
using Galsatec.Managers.MaSH;
using Galsatec.Managers.Process;
using Galsatec.Utils;
using System;
using System.Collections.Generic;

namespace Galsatec.Models
{
    /// <summary>
    /// The signed-in user as /user/profile describes them: who they are, what the server lets them
    /// do, their scripts and linkable services, and the server's security policy. Reading a profile
    /// also applies the server's process filter.
    /// </summary>
    public class GalsatecUserProfile
    {
        public string Username { get; private set; }
        public string DisplayName { get; private set; }
        /// <summary>
        /// Falls back to Username when DisplayName is null, empty or only whitespace; a
        /// display_name of "  " shows the username instead.
        /// </summary>
        public string NiceDisplayName => string.IsNullOrWhiteSpace(DisplayName) ? Username : DisplayName;
        public string VolumeLabel { get; private set; }
        public string ApiVersion { get; private set; }
        public bool UseServerSentEvents { get; private set; }
        public bool UseCredentials { get; private set; }
        public bool CanChangePassword { get; private set; }
        public bool SearchEnabled { get; private set; }
        public string MountScript { get; private set; }
        public string UnmountScript { get; private set; }
        public List<WelriNia> Services { get; private set; }
        public List<Mashlet> Mashlets { get; private set; }
        public SecurityPolicy Security { get; private set; }

        /// <summary>
        /// The quiet flag has no effect on parsing; it is only passed on to the process filter step
        /// at the end.
        /// </summary>
        public GalsatecUserProfile(string json, bool quiet)
        {
            // A null result from the parser, for example for unreadable JSON, is replaced by an
            // empty dictionary so the lookups below run against it.
            var dict = JSONUtils.DictionaryForJSON(json) ?? new Dictionary<string, object>();

            Username = DictUtils.GetString(dict, "username");
            DisplayName = DictUtils.GetString(dict, "display_name");
            VolumeLabel = DictUtils.GetString(dict, "volume_label");
            ApiVersion = DictUtils.GetString(dict, "api_version");
            UseServerSentEvents = DictUtils.GetBoolean(dict, "use_sse");
            UseCredentials = DictUtils.GetBoolean(dict, "use_credentials");
            CanChangePassword = DictUtils.GetBoolean(dict, "can_change_password");
            SearchEnabled = DictUtils.GetBoolean(dict, "search_enabled");
            MountScript = DictUtils.GetString(dict, "mount_script");
            UnmountScript = DictUtils.GetString(dict, "unmount_script");
            // An absent services section becomes an empty dictionary before it reaches
            // ServicesForServicesDictionary.
            Services = WelriNia.ServicesForServicesDictionary(DictUtils.GetDictionary(dict, "services") ?? new Dictionary<string, object>());
            Mashlets = Mashlet.MashletsForDictionaries(DictUtils.GetList<Dictionary<string, object>>(dict, "scripts"), "Profile");
            // The security section may be absent; SecurityPolicy replaces a null dictionary with
            // an empty one itself, leaving no setting overridden.
            Security = new SecurityPolicy(DictUtils.GetDictionary(dict, "security"));

            // Runs after every property is set, so a profile's fields are filled even if this call
            // has side effects elsewhere.
            ProcessFilterManager.ApplyApplianceConfigurationWithDictionary(DictUtils.GetDictionary(dict, "process_filter"), quiet);
        }

        public override string ToString()
        {
            // Shows only the counts of services and scripts and leaves out the mount scripts and
            // the security policy.
            return "GalsatecUserProfile{\n" +
                   "  Username=" + Username + "\n" +
                   "  DisplayName=" + DisplayName + "\n" +
                   "  VolumeLabel=" + VolumeLabel + "\n" +
                   "  ApiVersion=" + ApiVersion + "\n" +
                   "  UseServerSentEvents=" + UseServerSentEvents + "\n" +
                   "  UseCredentials=" + UseCredentials + "\n" +
                   "  CanChangePassword=" + CanChangePassword + "\n" +
                   "  SearchEnabled=" + SearchEnabled + "\n" +
                   "  Services=" + Services.Count + ", Mashlets=" + Mashlets.Count + "\n" +
                   "}";
        }

        /// <summary>
        /// Server settings that override the local security settings. Each is overridden only when
        /// the server sends it; grace periods are sent in days.
        /// </summary>
        public class SecurityPolicy
        {
            /// <summary>
            /// Each setting is a pair: the IsOverridden flag says whether the server sent the key,
            /// and the value beside it is null exactly when it did not.
            /// </summary>
            public bool AVGracePeriodIsOverridden { get; }
            public TimeSpan? AVGracePeriod { get; }
            public bool AVUpdateGracePeriodIsOverridden { get; }
            public TimeSpan? AVUpdateGracePeriod { get; }
            public bool AntivirusRequiredIsOverridden { get; }
            public bool? AntivirusRequired { get; }
            public bool BitlockerRequiredIsOverridden { get; }
            public bool? BitlockerRequired { get; }
            public bool RenameChecksIsOverridden { get; }
            public bool? RenameChecksRequired { get; }
            public bool ExtensionChecksIsOverridden { get; }
            public bool? ExtensionChecksRequired { get; }

            public SecurityPolicy(Dictionary<string, object> dict)
            {
                // With no security section every IsOverridden flag is false and every value null,
                // so the local settings apply throughout.
                dict ??= new Dictionary<string, object>();

                AVGracePeriodIsOverridden = DictUtils.HasValue(dict, "av_grace_period_days");
                // Days become a TimeSpan: av_grace_period_days sent as 7 gives a seven-day period,
                // while an absent key gives null.
                AVGracePeriod = AVGracePeriodIsOverridden ? TimeSpan.FromDays(DictUtils.GetLong(dict, "av_grace_period_days")) : null;
                AVUpdateGracePeriodIsOverridden = DictUtils.HasValue(dict, "av_update_grace_period_days");
                AVUpdateGracePeriod = AVUpdateGracePeriodIsOverridden ? TimeSpan.FromDays(DictUtils.GetLong(dict, "av_update_grace_period_days")) : null;
                AntivirusRequiredIsOverridden = DictUtils.HasValue(dict, "antivirus_required");
                // The boolean settings follow the same pattern: HasValue decides the override, and
                // only then is the value read.
                AntivirusRequired = AntivirusRequiredIsOverridden ? DictUtils.GetBoolean(dict, "antivirus_required") : null;
                BitlockerRequiredIsOverridden = DictUtils.HasValue(dict, "bitlocker_required");
                BitlockerRequired = BitlockerRequiredIsOverridden ? DictUtils.GetBoolean(dict, "bitlocker_required") : null;
                RenameChecksIsOverridden = DictUtils.HasValue(dict, "rename_checks");
                RenameChecksRequired = RenameChecksIsOverridden ? DictUtils.GetBoolean(dict, "rename_checks") : null;
                ExtensionChecksIsOverridden = DictUtils.HasValue(dict, "extension_checks");
                ExtensionChecksRequired = ExtensionChecksIsOverridden ? DictUtils.GetBoolean(dict, "extension_checks") : null;
            }
        }
    }
}
