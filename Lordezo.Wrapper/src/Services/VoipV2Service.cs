/*
 * Switches an existing room to video by posting room_id and call_type video to
 * update-room-metadata. Unlike VoipService, the post is sent once without retry. A success body is
 * deserialized as Response<BaseResponse>. On failure, the error text comes from Error.Detail of a
 * parsed Response.
 */
using Lordezo.Wrapper.Models;
using Lordezo.Wrapper.Net.Http.Exceptions;
using Lordezo.Wrapper.Services.Base;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net;
using System.Threading.Tasks;

namespace Lordezo.Wrapper.Services
{
    public class VoipV2Service : LordezoServiceBase
    {
        public VoipV2Service() : base("janus-voip")
        {
        }

        public async Task<Response<BaseResponse>> SwitchToVideoCallAsync(string roomId)
        {
            var contentJObject = new JObject
            {
                new JProperty("room_id", roomId),
                new JProperty("call_type", "video")
            };
            var response = await Client.PostAsync($"{BaseUrl}/update-room-metadata", contentJObject.ToStringContent());

            if (response.StatusCode == HttpStatusCode.OK)
            {
                var content = await response.Content.ReadAsStringAsync();
                return JsonConvert.DeserializeObject<Response<BaseResponse>>(content);
            }

            // The null-conditional chain gives a null message when parsing fails or Error is
            // missing, so the ServiceException is still thrown.
            Response error = await ParseResponse(response);

            throw new ServiceException(response.StatusCode, error?.Error?.Detail);
        }
    }
}
