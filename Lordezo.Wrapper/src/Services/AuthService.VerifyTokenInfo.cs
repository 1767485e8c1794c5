using Lordezo.Wrapper.Models;
using Newtonsoft.Json;

namespace Lordezo.Wrapper.Services
{
    /// <summary>
    /// VerifyTokenInfo contains a basic auth token.
    /// </summary>
    public class VerifyTokenInfo
    {
        /// <summary>
        /// Gets or sets the encrypted verification token.
        /// </summary>
        public string VerifyToken { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="VerifyTokenInfo"/> class.
        /// </summary>
        public VerifyTokenInfo() { }
    }
}
