/*
 * Shared base for the service classes. It builds endpoint URLs from a fixed base address and a
 * per-service path, and supplies one process-wide RestClient, helpers that parse error bodies, and
 * a retry policy. Constructing any derived service also replaces Json.NET's global default
 * settings, so every JsonConvert call that passes no settings uses snake_case names and omits null
 * values.
 */
using Lordezo.Wrapper.Models;
using Lordezo.Wrapper.Net.Http;
using Lordezo.Wrapper.Services.Base.Providers;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Polly;
using Polly.Retry;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace Lordezo.Wrapper.Services.Base
{
    public class LordezoServiceBase
    {
        /// <summary>
        /// This field is static, so every service instance and subclass shares this one client and
        /// its token provider.
        /// </summary>
        public static readonly RestClient Client = new RestClient(new LordezoTokenProvider(), ServiceConstants.DefaultServiceTimeout);

        public string BaseAddress => ServiceConstants.LordezoBaseAddress;
        public string Path { get; }

        /// <summary>
        /// For example, a path of janus-voip yields the base address followed by /janus-voip.
        /// </summary>
        public string BaseUrl => BaseAddress + "/" + Path;

        public LordezoServiceBase(string path)
        {
            Path = path;

            // This sets a process-wide default on every construction, not a per-instance option;
            // later constructions simply assign an equivalent lambda again.
            JsonConvert.DefaultSettings = () => new JsonSerializerSettings()
            {
                NullValueHandling = NullValueHandling.Ignore,
                ContractResolver = new DefaultContractResolver
                {
                    NamingStrategy = new SnakeCaseNamingStrategy
                    {
                        OverrideSpecifiedNames = false
                    }
                }
            };
        }

        public async Task<BaseResponse> ParseErrorResponse(HttpResponseMessage response)
        {
            // Any failure to read or deserialize the body yields null instead of throwing, which
            // is why callers use error?.Message.
            try
            {
                string content = await response.Content.ReadAsStringAsync();
                return JsonConvert.DeserializeObject<BaseResponse>(content);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public async Task<Response> ParseResponse(HttpResponseMessage response)
        {
            try
            {
                string content = await response.Content.ReadAsStringAsync();
                return JsonConvert.DeserializeObject<Response>(content);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public AsyncRetryPolicy GetPolicy()
        {
            // Only transport errors and cancellations or timeouts are retried; error status codes
            // pass straight through. There are five retries, each waiting attempt cubed seconds:
            // 1, 8, 27, 64 and 125, which is 225 seconds of waiting in total.
            return Policy.Handle<HttpRequestException>().Or<OperationCanceledException>()
                .WaitAndRetryAsync(5, x => TimeSpan.FromSeconds(Math.Pow(x, 3)));
        }
    }
}
