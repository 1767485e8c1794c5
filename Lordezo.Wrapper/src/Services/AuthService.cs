using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Lordezo.Wrapper.Models;
using Lordezo.Wrapper.Net.Http;
using Lordezo.Wrapper.Net.Http.Exceptions;
using Lordezo.Wrapper.Services.Base;

namespace Lordezo.Wrapper.Services
{
    /// <summary>
    /// Provide endpoints to authenticate user.
    /// </summary>
    public class AuthService : LordezoServiceBase
    {
        /// <summary>
        /// Initialize new object of AuthService class.
        /// </summary>
        public AuthService() : base("auth") { }

        /// <summary>
        /// Check if phone number has been assigned to a user.
        /// If yes, system sends 6-digit OTP to the user.
        /// The user possibly has to enter the passcode and then OTP code to establish a session.
        /// </summary>
        /// <param name="phone">The phone.</param>
        /// <param name="deviceId">The device identifier.</param>
        /// <param name="deviceName">Name of the device.</param>
        /// <param name="deviceType">Type of the device.</param>
        /// <returns>
        /// VerifyTokenInfo contains a basic auth token. It will expire after 5 minutes.
        /// </returns>
        /// <exception cref="Lordezo.Wrapper.Net.Http.Exceptions.ServiceException">LoginSms failed.</exception>
        public async Task<VerifyTokenInfo> LoginSmsAsync(string phone, string deviceId, string deviceName, string deviceType)
        {
            // Sign-in calls use a client of their own rather than the shared authorized Client, so
            // no stored bearer token is attached before the user has one.
            using (HttpClient client = new HttpClient())
            {
                // The timeout is read on every call, so a change through ServiceManager.Timeout
                // applies to the next request.
                client.Timeout = ServiceConstants.DefaultServiceTimeout;

                var contentJObject = new JObject(
                    new JProperty("phone", phone),
                    new JProperty("user_device_id", deviceId),
                    new JProperty("device_name", deviceName),
                    new JProperty("device_type", deviceType)
                );

                // Prepare request
                HttpRequestMessage request = new HttpRequestMessage()
                {
                    Content = contentJObject.ToStringContent(),
                    Method = HttpMethod.Post,
                    RequestUri = new Uri(BaseUrl + "/login-sms")
                };

                // Logged before sending so the request shows up in logs even when SendAsync throws
                // on timeout or a network failure.
                await RestClient.LogRequestAsync(request.Method, request.RequestUri.ToString(), request.Content);

                // Send request
                HttpResponseMessage response = await client.SendAsync(request);

                await RestClient.LogResponseAsync(response);

                // Only 200 counts as success; any other status, including other 2xx codes, ends up
                // as a ServiceException.
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    string content = await response.Content.ReadAsStringAsync();

                    // Cannot parse to TokenInfo because this response doesn't contain refresh_token
                    return JsonConvert.DeserializeObject<VerifyTokenInfo>(content);
                }
                else
                {
                    BaseResponse error = await ParseErrorResponse(response);
                    // The message is null when the error body could not be parsed, so callers must
                    // handle a ServiceException with no message.
                    throw new ServiceException(response.StatusCode, error?.Message);
                }
            }
        }

        /// <summary>
        /// Verify OTP to produce access token.
        /// </summary>
        /// <param name="otp">6-digit verification code.</param>
        /// <param name="deviceId">The device identifier.</param>
        /// <param name="verifyToken">The verify token.</param>
        /// <returns>
        /// On success: UsertokenObject.
        /// On failure: result and message(is not null).
        /// </returns>
        /// <exception cref="Lordezo.Wrapper.Net.Http.Exceptions.ServiceException">VerifySms failed.</exception>
        public async Task<TokenInfo> VerifySmsAsync(string otp, string deviceId, string verifyToken)
        {
            using (HttpClient client = new HttpClient())
            {
                client.Timeout = ServiceConstants.DefaultServiceTimeout;

                var contentJObject = new JObject(
                    new JProperty("otp", otp),
                    new JProperty("user_device_id", deviceId)
                );

                // Prepare request
                HttpRequestMessage request = new HttpRequestMessage()
                {
                    Content = contentJObject.ToStringContent(),
                    Method = HttpMethod.Post,
                    RequestUri = new Uri(BaseUrl + "/verify-sms")
                };
                // The verify token from LoginSmsAsync is sent as the bearer, not the user's access
                // token.
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", verifyToken);

                await RestClient.LogRequestAsync(request.Method, request.RequestUri.ToString(), request.Content);

                // Send request
                HttpResponseMessage response = await client.SendAsync(request);

                await RestClient.LogResponseAsync(response);

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    string content = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<TokenInfo>(content);
                }
                else
                {
                    BaseResponse error = await ParseErrorResponse(response);
                    throw new ServiceException(response.StatusCode, error?.Message);
                }
            }
        }

        /// <summary>
        /// Update accesstoken using refreshtoken.
        /// </summary>
        /// <param name="refreshToken">The user's refresh token.</param>
        /// <returns>TokenInfo</returns>
        /// <exception cref="System.UnauthorizedAccessException">Refresh token expired.</exception>
        /// <exception cref="Lordezo.Wrapper.Net.Http.Exceptions.ServiceException">AuthService.Refresh failed.</exception>
        public async Task<TokenInfo> RefreshAsync(string refreshToken)
        {
            using (HttpClient client = new HttpClient())
            {
                client.Timeout = ServiceConstants.DefaultServiceTimeout;

                // Prepare request
                HttpRequestMessage request = new HttpRequestMessage()
                {
                    Content = null,
                    Method = HttpMethod.Post,
                    RequestUri = new Uri(BaseUrl + "/refresh")
                };
                // The refresh token goes in the Authorization header and the request has no body.
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", refreshToken);

                await RestClient.LogRequestAsync(request.Method, request.RequestUri.ToString(), request.Content);

                // Send request
                HttpResponseMessage response = await client.SendAsync(request);

                await RestClient.LogResponseAsync(response);

                // api returns 422(Unprocessable Entity) for expired token,
                // but the phrase is weird, so substitute it for readability.
                if (response.StatusCode == HttpStatusCode.Unauthorized || response.ReasonPhrase == "UNPROCESSABLE ENTITY")
                {
                    throw new UnauthorizedAccessException("Token expired.");
                }

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    string content = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<TokenInfo>(content);
                }
                else
                {
                    BaseResponse error = await ParseErrorResponse(response);
                    throw new ServiceException(response.StatusCode, error?.Message);
                }
            }
        }
    }
}
