using System;

namespace Lordezo.Wrapper
{
    /// <summary>
    /// Provides Lordezo.Net default options.
    /// </summary>
    internal class ServiceConstants
    {
        /// <summary>
        /// Gets or sets the LordezoSDK base address.
        /// </summary>
        public static string LordezoBaseAddress { get; set; }

        /// <summary>
        /// Default timeout for HTTP request from the sdk.
        /// </summary>
        public static TimeSpan DefaultServiceTimeout = TimeSpan.FromSeconds(60);
    }
}
