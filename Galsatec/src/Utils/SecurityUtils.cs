/*
 * Queries WMI for installed antivirus products and keeps the last successful list in a static
 * cache. Both cached properties are guarded by one lock. The WMI scope and query come from
 * SystemSettings.Security.AntiVirus, and each returned object is wrapped in an AntiVirusProduct.
 * The BitLocker check is answered by WelriNiaComms.
 */
using Galsatec.Logging;
using WelriNia;
using Galsatec.Models;
using Galsatec.Settings;
using System;
using System.Collections.Generic;
using System.Management;

namespace Galsatec.Utils
{
    class SecurityUtils
    {
        /// <summary>
        /// Shared by both cached properties; every get and set takes it.
        /// </summary>
        static object LockObect = new object();

        static List<AntiVirusProduct>? _CachedAntivirusProducts = null;
        public static List<AntiVirusProduct>? CachedAntivirusProducts
        {
            get
            {
                lock (LockObect)
                {
                    return _CachedAntivirusProducts;
                }
            }
            private set
            {
                lock (LockObect)
                {
                    _CachedAntivirusProducts = value;
                }
            }
        }

        /// <summary>
        /// Starts as false rather than null, and is read and written under the same lock as the
        /// antivirus cache.
        /// </summary>
        static bool? _CachedIsBitlockerRequired = false;
        public static bool? CachedIsBitlockerRequired
        {
            get
            {
                lock (LockObect)
                {
                    return _CachedIsBitlockerRequired;
                }
            }
            private set
            {
                lock (LockObect)
                {
                    _CachedIsBitlockerRequired = value;
                }
            }
        }

        /// <summary>
        /// Runs the query and wraps each result. The cache is replaced only after the query and
        /// every wrapping succeed; an empty result gives an empty list, not null. On any exception
        /// it logs, returns null and leaves the previous cache in place.
        /// </summary>
        public static List<AntiVirusProduct>? GetAntivirusInfo()
        {
            try
            {
                var searcher = new ManagementObjectSearcher(SystemSettings.Security.AntiVirus.WmiPath, SystemSettings.Security.AntiVirus.WmiQuery);
                var results = searcher.Get();
                var list = new List<AntiVirusProduct>();

                if (results != null)
                {
                    foreach (var result in results)
                    {
                        var product = new AntiVirusProduct((ManagementObject)result);
                        list.Add(product);
                    }
                }

                // Cache the results
                CachedAntivirusProducts = list;

                return list;
            }
            catch (Exception e)
            {
                Logger.e("SecurityManager:: Failed to query WMI for Antivrus Info: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Delegates on every call; the result is not stored in CachedIsBitlockerRequired.
        /// </summary>
        public static bool IsBitlockerEnabled()
        {
            return WelriNiaComms.IsBitLockerEnabled();
        }
    }//class
}
