/*
 * Pairs a link-service response dictionary with either a share or a WelriNia service, and reads
 * the service id and uri from the dictionary's nested "extra" entry. Each constructor sets only
 * one of Share and Service.
 */
using Galsatec.Models;
using Galsatec.Utils;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;

namespace Galsatec.Managers.ServiceLinking
{
    public class GalsatecLinkServiceItem
    {
        public GalsatecShare? Share { get; private set; }
        public Galsatec.Models.WelriNia? Service { get; private set; }
        private Dictionary<string, object>? LinkServiceDictionary { get; set; }

        /// <summary>
        /// Uses the share's Name when a share is set, otherwise the service's Title, or null when
        /// neither is available.
        /// </summary>
        public string? NiceName => Share != null ? Share.Name : Service?.Title;

        public string? ServiceId
        {
            get
            {
                var dict = LinkServiceDictionary.GetDictionary("extra");
                return dict?.GetString("service");
            }
        }

        public string? Uri
        {
            get
            {
                var dict = LinkServiceDictionary.GetDictionary("extra");
                return dict?.GetString("uri");
            }
        }

        /// <summary>
        /// True only when both ServiceId and Uri are non-blank. The single | evaluates both
        /// getters, and each one reads the "extra" entry again.
        /// </summary>
        public bool IsValid => !(string.IsNullOrWhiteSpace(ServiceId) | string.IsNullOrWhiteSpace(Uri));

        public GalsatecLinkServiceItem(GalsatecShare share, Dictionary<string, object> dictionary)
        {
            Share = share;
            LinkServiceDictionary = dictionary;
        }

        public GalsatecLinkServiceItem(Galsatec.Models.WelriNia service, Dictionary<string, object> dictionary)
        {
            Service = service;
            LinkServiceDictionary = dictionary;
        }
    }
}
