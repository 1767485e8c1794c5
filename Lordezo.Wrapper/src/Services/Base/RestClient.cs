/*
 * Wraps one HttpClient for the Lordezo services: GetAsync and PostAsync build a request and hand
 * it to SendAsync, which sets the Authorization header, logs the request at debug level, sends it
 * through the JwtHandler pipeline and logs the response before returning it with its status
 * unchecked.
 */
using Alpha.Logging;
using Lordezo.Wrapper.Net;
using Lordezo.Wrapper.Net.Http;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace Lordezo.Wrapper.Services.Base
{
    /// <summary>
    /// The HttpClient shared by the services: every request carries the bearer token (the one given,
    /// else the provider's), and JwtHandler refreshes it and resends once on a refusal.
    /// </summary>
    public class RestClient
    {
        private readonly ITokenProvider _tokenProvider;
        private readonly HttpClient _client;

        public RestClient(ITokenProvider tokenProvider, TimeSpan timeout)
        {
            _tokenProvider = tokenProvider;
            // JwtHandler gets the same provider, so both read one shared token.
            _client = new HttpClient(new JwtHandler(tokenProvider)) { Timeout = timeout };
        }

        public Task<HttpResponseMessage> GetAsync(string url)
        {
            return SendAsync(new HttpRequestMessage(HttpMethod.Get, url));
        }

        public Task<HttpResponseMessage> PostAsync(string url, HttpContent content, string token = null)
        {
            return SendAsync(new HttpRequestMessage(HttpMethod.Post, url) { Content = content }, token);
        }

        public async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, string token = null)
        {
            // A token passed in wins; otherwise the provider's current one is used, and if that is
            // null too the request goes out with no Authorization header.
            token ??= _tokenProvider.AccessToken;
            if (token != null)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }

            await LogRequestAsync(request.Method, request.RequestUri.ToString(), request.Content);
            // An error status comes back as a response, not an exception, so callers must check
            // it; only the Timeout above cancels a slow send.
            HttpResponseMessage response = await _client.SendAsync(request);
            await LogResponseAsync(response);
            return response;
        }

        public static async Task LogRequestAsync(HttpMethod method, string url, HttpContent content)
        {
            Log.Debug($"{method} {url}{Environment.NewLine}{await content.ToIndentedJsonStringAsync()}");
        }

        public static async Task LogResponseAsync(HttpResponseMessage response)
        {
            // RequestMessage is read with ?. because a response may carry no request.
            Log.Debug($"{(int)response.StatusCode} {response.RequestMessage?.RequestUri}{Environment.NewLine}" +
                      $"{await response.Content.ToIndentedJsonStringAsync()}");
        }
    }
}
