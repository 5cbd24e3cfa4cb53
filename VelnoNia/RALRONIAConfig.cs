using System.Collections.Generic;

namespace VelnoNia
{
    /// <summary>
    /// Holds all User managed configuration
    /// -- Retries
    /// </summary>
    public class RALRONIAConfig
    {
        /// <summary>
        /// Null when not assigned or absent from the input.
        /// </summary>
        public RALRONIARetryConfig RALRONIARetryConfig { get; set; }
    }

    /// <summary>
    /// Holdes all HTTP Request and Retries
    /// </summary>
    public class RALRONIARetryConfig
    {
        public int ReqRetryCount { get; set; }

        /// <summary>
        /// Stays null unless assigned or read from input; check before enumerating.
        /// </summary>
        public List<int> ReqsToRetry { get; set; }
    }
}
