/*
 * Decides whether to send a cluster's insights data to Pulse, using helpers over the process-wide
 * MemoryCache.Default. The checks run cheapest first: the cache, then registry consent, then a
 * call to the cluster. A cached or unconsented cluster therefore makes no network request.
 */
using System;
using System.Runtime.Caching;
using VelnoNia;

namespace AcropolisProvisioningPlugin
{
    public partial class AcropolisService
    {
        private object GetFromCache(string key)
        {
            return MemoryCache.Default.Get(key);
        }

        private void AddToCache(string key, object value, double hours)
        {
            // The expiry is absolute, so with hours 24 the entry is removed 24 hours later however
            // often it is read. Add keeps any existing entry under the same key and drops the new
            // value.
            MemoryCache.Default.Add(key, value, DateTimeOffset.Now.AddHours(hours));
            logger.TraceMsg("AcropolisService::AddToCache(): Key added to Cache Successfully.Key= {0},Cache Expiration Time ={1} hours", key, hours);
        }

        private long GetUnixTimeMilliseconds()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// Insights data is posted only when this cluster's entry is not cached, the user gave consent and Pulse is enabled.
        /// </summary>
        private bool IsDataPostingRequiredToPulse(Credentials credentials)
        {
            // The key is the cluster's IP address, an underscore and a constant, giving one entry
            // per cluster address. Any non-null value stops posting.
            if (GetFromCache(credentials.IPAddress + "_" + AcropolisConstants.CACHEKEY_FOR_PULSE) != null)
            {
                logger.TraceMsg("AcropolisService::IsDataPostingRequiredToPulse(): Insights data of cluster {0} found in Cache.", credentials.IPAddress);
                return false;
            }
            string consent = ReadKeyFromRegistry(AcropolisConstants.USER_PULSE_CONSENT_REG_KEY_PATH, AcropolisConstants.USER_PULSE_CONSENT_REG_KEY_TITLE);
            // Only "1", or "true" in any letter case, counts as consent. Null or any other value
            // returns false.
            if (consent != "1" && !string.Equals(consent, "true", StringComparison.OrdinalIgnoreCase))
            {
                logger.TraceMsg("AcropolisService::IsDataPostingRequiredToPulse(): User Consent not found.");
                return false;
            }
            bool pulseEnabled = prismInterface.CheckPulsesEnabled(prismConnection, credentials);
            logger.TraceMsg("AcropolisService::IsDataPostingRequiredToPulse(): Pulse enabled = {0}", pulseEnabled);
            return pulseEnabled;
        }
    }
}
