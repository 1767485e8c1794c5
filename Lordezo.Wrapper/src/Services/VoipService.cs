/*
 * Wraps the janus-voip endpoints for creating rooms, signalling calls, updating participants and
 * statuses, and issuing access keys. Each method sends through the shared Client and returns the
 * deserialized body on a success code. On any other code it throws ServiceException with the
 * status and any message parsed from the error body. Methods wrapped in the retry policy built in
 * the constructor are retried on transport errors or timeouts; the others are sent once.
 * VerifyRoomPasswordAsync alone uses its own HttpClient with Basic authentication.
 */
using Lordezo.Wrapper.Models;
using Lordezo.Wrapper.Net.Http.Exceptions;
using Lordezo.Wrapper.Services.Base;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Polly;
using Polly.Retry;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web;

namespace Lordezo.Wrapper.Services
{
    public class VoipService : LordezoServiceBase
    {
        /// <summary>
        /// Built once per instance from the base policy: up to five retries with cubic back-off.
        /// </summary>
        private readonly AsyncRetryPolicy _policy;

        public VoipService() : base("janus-voip")
        {
            _policy = GetPolicy();
        }

        /// <summary>
        /// Both 200 and 201 count as success. The caller's token goes to the Client.PostAsync
        /// overload that takes one.
        /// </summary>
        public async Task<CreateRoomResponse> CreateRoomAsync(CreateRoomRequest request, string token)
        {
            // The content is created inside the retry lambda, so each attempt posts a fresh
            // StringContent. The body is read before the using block disposes the response.
            using (var response = await _policy.ExecuteAsync(
                    async () => await Client.PostAsync($"{BaseUrl}/create-room", request.ToStringContent(), token)))
            {

                if (response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.Created)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<CreateRoomResponse>(content);
                }

                BaseResponse error = await ParseErrorResponse(response);

                throw new ServiceException(response.StatusCode, error?.Message);
            }
        }

        /// <summary>
        /// Same flow as CreateRoomAsync, but it targets web-create-room and passes no token.
        /// </summary>
        public async Task<CreateRoomResponse> CreateWebRoomAsync(CreateRoomRequest request)
        {
            using (var response = await _policy.ExecuteAsync(
                    async () => await Client.PostAsync($"{BaseUrl}/web-create-room", request.ToStringContent())))
            {

                if (response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.Created)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<CreateRoomResponse>(content);
                }

                BaseResponse error = await ParseErrorResponse(response);

                throw new ServiceException(response.StatusCode, error?.Message);
            }
        }

        /// <summary>
        /// Sent once, outside the retry policy, with a body holding only room_id. Only 200 counts
        /// as success.
        /// </summary>
        public async Task<BaseResponse> DeclineCallAsync(string roomId, string token)
        {
            var contentJObject = new JObject
            {
                new JProperty("room_id", roomId)
            };
            var response = await Client.PostAsync($"{BaseUrl}/decline-call", contentJObject.ToStringContent(), token);

            if (response.StatusCode == HttpStatusCode.OK)
            {
                var content = await response.Content.ReadAsStringAsync();
                return JsonConvert.DeserializeObject<BaseResponse>(content);
            }

            BaseResponse error = await ParseErrorResponse(response);

            throw new ServiceException(response.StatusCode, error?.Message);
        }

        /// <summary>
        /// tokenTtl is sent as its decimal string, with a default of 86400. Only 200 is success,
        /// and transport failures are retried.
        /// </summary>
        public async Task<CallAccessToken> GetAccessKeyAsync(string roomId, int tokenTtl = 86400)
        {
            // The collection from ParseQueryString URL-encodes keys and values in ToString. For
            // example, roomId "a b" gives room_id=a+b&token_ttl=86400 appended after the question
            // mark.
            var queryParams = HttpUtility.ParseQueryString(string.Empty);
            queryParams.Add("room_id", roomId);
            queryParams.Add("token_ttl", tokenTtl.ToString());

            using (var response = await _policy
                .ExecuteAsync(async () => await Client.GetAsync($"{BaseUrl}/access-key?{queryParams}")))
            {

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<CallAccessToken>(content);
                }

                BaseResponse error = await ParseErrorResponse(response);

                throw new ServiceException(response.StatusCode, error?.Message);
            }
        }

        /// <summary>
        /// A plain GET, sent once; any status other than 200 becomes a ServiceException.
        /// </summary>
        public async Task<InProgressRoomsResponse> GetInProgressRoomsAsync()
        {
            var response = await Client.GetAsync($"{BaseUrl}/in-progress-rooms");

            if (response.StatusCode == HttpStatusCode.OK)
            {
                var content = await response.Content.ReadAsStringAsync();
                return JsonConvert.DeserializeObject<InProgressRoomsResponse>(content);
            }

            BaseResponse error = await ParseErrorResponse(response);

            throw new ServiceException(response.StatusCode, error?.Message);
        }

        public async Task<CreateRoomResponse> GetRoomMetadataAsync(string roomId)
        {
            // roomId is concatenated into the path as given, without URL encoding. The body is
            // read as the same type that room creation returns.
            HttpResponseMessage response = await Client.GetAsync(BaseUrl + "/room-extension-metadata/" + roomId);

            if (response.StatusCode == HttpStatusCode.OK)
            {
                var content = await response.Content.ReadAsStringAsync();
                return JsonConvert.DeserializeObject<CreateRoomResponse>(content);
            }

            BaseResponse error = await ParseErrorResponse(response);

            throw new ServiceException(response.StatusCode, error?.Message);
        }

        /// <summary>
        /// These settings override the snake_case global default with camelCase names for this
        /// request only, while still omitting nulls.
        /// </summary>
        public async Task<BaseResponse> InitiateCallAsync(CallMessageRequest request)
        {
            var settings = new JsonSerializerSettings()
            {
                NullValueHandling = NullValueHandling.Ignore,
                ContractResolver = new DefaultContractResolver
                {
                    NamingStrategy = new CamelCaseNamingStrategy
                    {
                        OverrideSpecifiedNames = false
                    }
                }
            };

            StringContent requestContent = new StringContent(JsonConvert.SerializeObject(request, settings), Encoding.UTF8, "application/json");

            using (var response = await _policy.ExecuteAsync(
                    async () => await Client.PostAsync($"{BaseUrl}/initiate-call", requestContent)))
            {

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<BaseResponse>(content);
                }

                BaseResponse error = await ParseErrorResponse(response);

                throw new ServiceException(response.StatusCode, error?.Message);
            }
        }

        /// <summary>
        /// Sent once, with a body of room_id and user_id.
        /// </summary>
        public async Task<BaseResponse> RemoveParticipantAsync(string roomId, string userId)
        {
            var contentJObject = new JObject
            {
                new JProperty("room_id", roomId),
                new JProperty("user_id", userId)
            };
            var response = await Client.PostAsync($"{BaseUrl}/remove-participant", contentJObject.ToStringContent());

            if (response.StatusCode == HttpStatusCode.OK)
            {
                var content = await response.Content.ReadAsStringAsync();
                return JsonConvert.DeserializeObject<BaseResponse>(content);
            }

            BaseResponse error = await ParseErrorResponse(response);

            throw new ServiceException(response.StatusCode, error?.Message);
        }

        /// <summary>
        /// Sent once, with a body holding only room_id; only 200 is success.
        /// </summary>
        public async Task<BaseResponse> TerminateRoomAsync(string roomId)
        {
            var contentJObject = new JObject
            {
                new JProperty("room_id", roomId)
            };
            var response = await Client.PostAsync($"{BaseUrl}/terminate-room", contentJObject.ToStringContent());

            if (response.StatusCode == HttpStatusCode.OK)
            {
                var content = await response.Content.ReadAsStringAsync();
                return JsonConvert.DeserializeObject<BaseResponse>(content);
            }

            BaseResponse error = await ParseErrorResponse(response);

            throw new ServiceException(response.StatusCode, error?.Message);
        }

        /// <summary>
        /// The body comes from the request's own ToStringContent, built anew on each retried
        /// attempt.
        /// </summary>
        public async Task<BaseResponse> UpdateParticipantDataAsync(UpdateParticipantDataRequest request)
        {
            using (var response = await _policy.ExecuteAsync(
                    async () => await Client.PostAsync($"{BaseUrl}/update-participant-data", request.ToStringContent())))
            {

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<BaseResponse>(content);
                }

                BaseResponse error = await ParseErrorResponse(response);

                throw new ServiceException(response.StatusCode, error?.Message);
            }
        }

        /// <summary>
        /// The status string is sent exactly as given, next to room_id; the post is retried on
        /// transport errors.
        /// </summary>
        public async Task<BaseResponse> UpdateStatusAsync(string roomId, string status)
        {
            var contentJObject = new JObject
            {
                new JProperty("room_id", roomId),
                new JProperty("status", status)
            };
            using (var response = await _policy.ExecuteAsync(
                    async () => await Client.PostAsync($"{BaseUrl}/update-status", contentJObject.ToStringContent())))
            {

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<BaseResponse>(content);
                }

                BaseResponse error = await ParseErrorResponse(response);

                throw new ServiceException(response.StatusCode, error?.Message);
            }
        }

        /// <summary>
        /// A new HttpClient is created and disposed per call instead of using the shared Client. It
        /// uses the same default timeout and sends basicToken as a Basic Authorization header.
        /// </summary>
        public async Task<VerifyRoomPasswordResponse> VerifyRoomPasswordAsync(string basicToken, string deviceId, string deviceType, string version)
        {
            using (HttpClient client = new HttpClient())
            {
                client.Timeout = ServiceConstants.DefaultServiceTimeout;
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", basicToken);

                var contentJObject = new JObject
                {
                    new JProperty("user_device_id", deviceId),
                    new JProperty("device_type", deviceType),
                    new JProperty("version", version)
                };
                var url = $"{BaseUrl}/verify-room-password";

                // The request is logged once before the retry loop, even though each attempt
                // builds its own content.
                await RestClient.LogRequestAsync(HttpMethod.Post, url, contentJObject.ToStringContent());

                using (HttpResponseMessage response = await _policy
                    .ExecuteAsync(async () => await client.PostAsync(url, contentJObject.ToStringContent())))
                {
                    // Only the response that leaves the retry policy is logged; failed attempts
                    // threw and have no response to log.
                    await RestClient.LogResponseAsync(response);

                    // Besides 200 or 201, success also requires a non-null Content; otherwise the
                    // code falls through to error parsing.
                    if ((response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.Created) && response.Content != null)
                    {
                        var content = await response.Content.ReadAsStringAsync();
                        return JsonConvert.DeserializeObject<VerifyRoomPasswordResponse>(content);
                    }

                    BaseResponse error = await ParseErrorResponse(response);
                    throw new ServiceException(response.StatusCode, error?.Message);
                } 
            }
        }

        /// <summary>
        /// Posts room_id to busy-decline inside the retry policy; only 200 is success.
        /// </summary>
        public async Task<BaseResponse> UpdateBusyStatusAsync(string roomId)
        {
            var contentJObject = new JObject
            {
                new JProperty("room_id", roomId)
            };
            using (var response = await _policy.ExecuteAsync(
                    async () => await Client.PostAsync($"{BaseUrl}/busy-decline", contentJObject.ToStringContent())))
            {

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<BaseResponse>(content);
                }

                BaseResponse error = await ParseErrorResponse(response);

                throw new ServiceException(response.StatusCode, error?.Message);
            }
        }
    }
}
