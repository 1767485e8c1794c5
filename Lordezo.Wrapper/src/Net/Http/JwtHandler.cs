/*
 * Resends a request once with a fresh bearer token when the first response suggests the token is
 * no longer accepted. SendAsync sends through the HttpClientHandler created in the constructor,
 * asks the token provider to refresh, and resends with the provider's new AccessToken. If the
 * refresh fails or yields no token, the caller gets the first response as it was.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Lordezo.Wrapper.Net.Http
{
    public class JwtHandler : DelegatingHandler
    {
        private readonly ITokenProvider _tokenProvider;

        public JwtHandler(ITokenProvider tokenProvider)
        {
            InnerHandler = new HttpClientHandler();
            _tokenProvider = tokenProvider;
        }

        /// <summary>
        /// The retry fires on a 401 whose request carried an Authorization value starting with
        /// Bearer, or on any response whose reason phrase is exactly UNPROCESSABLE ENTITY, whatever
        /// its status code or headers.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            //Send the request using the base handler
            var response = await base.SendAsync(request, cancellationToken);

            // check if response has JWT expired reason
            if ((response.StatusCode == HttpStatusCode.Unauthorized &&
                 request.Headers.Where(h => h.Key == "Authorization").Select(h => h.Value).Any(v => v.Any(p => p.StartsWith("Bearer"))))
                || response.ReasonPhrase == "UNPROCESSABLE ENTITY")
            {
                //Retrieve a new token from your token service.
                var isSuccess = await _tokenProvider.RefreshTokenAsync();
                
                if (!isSuccess)
                {
                    return response;
                }

                var accessToken = _tokenProvider.AccessToken;
                if (accessToken is null)
                {
                    return response;
                }
                
                // Remove comes first because Add does not replace an existing Authorization value.
                request.Headers.Remove("Authorization");
                request.Headers.Add("Authorization", "Bearer " + accessToken);
                // The first response is disposed only once a resend is certain; on the early
                // returns above, the caller still receives it undisposed.
                response.Dispose();
                response = await base.SendAsync(request, cancellationToken);
            }
            return response;
        }
    }
}
