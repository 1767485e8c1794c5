/*
 * Joins a group by share url id through the base class's shared Client: it posts with no body to
 * the join-group path under BaseUrl, returns the deserialized Response<Group> on 200, and
 * otherwise parses the error body and throws ServiceException.
 */
using Lordezo.Wrapper.Models;
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Lordezo.Wrapper.Net.Http.Exceptions;
using Lordezo.Wrapper.Services.Base;

namespace Lordezo.Wrapper.Services
{
    public class GroupService : LordezoServiceBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GroupService" /> class.
        /// </summary>
        public GroupService() : base("v2/group") { }

        /// <summary>
        /// Joins a group by its share url identifier.
        /// </summary>
        /// <returns>Response&lt;Group&gt;</returns>
        /// <exception cref="Lordezo.Wrapper.Net.Http.Exceptions.ServiceException">GroupService.JoinGroup failed.</exception>
        public async Task<Response<Group>> JoinGroupAsync(string shareUrlId)
        {
            HttpResponseMessage response = await Client.SendAsync(new HttpRequestMessage
            {
                RequestUri = new Uri($"{BaseUrl}/join-group/{shareUrlId}"),
                Method = HttpMethod.Post,
            });
            // Only 200 counts as success; any other status, including other 2xx codes, goes to the
            // error path.
            if (response.StatusCode == HttpStatusCode.OK)
            {
                string content = await response.Content.ReadAsStringAsync();
                return JsonConvert.DeserializeObject<Response<Group>>(content);
            }

            Models.Response error = await ParseResponse(response);
            // The null-conditional chain passes a null message when the body did not parse or has
            // no error detail, rather than throwing NullReferenceException.
            throw new ServiceException(response.StatusCode, error?.Error?.Detail);
        }
    }
}
