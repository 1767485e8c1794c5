using Lordezo.Wrapper.Models;
using System;
using System.Net;
using System.Threading.Tasks;
using Lordezo.Wrapper.Services.Base;
using Lordezo.Wrapper.Net.Http.Exceptions;

namespace Lordezo.Wrapper.Services
{
    /// <summary>
    /// Provides endpoints to manage user preferences.
    /// </summary>
    public class UserprefService : LordezoServiceBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="UserprefService"/> class.
        /// </summary>
        public UserprefService() : base("v2/userpref") { }

        /// <summary>
        /// Update user's preferences.
        /// </summary>
        /// <param name="targetType"></param>
        /// <param name="targetID"></param>
        /// <param name="prefs">User's preferences</param>
        /// <returns>On success: Response with Success set to true</returns>
        /// <exception cref="Lordezo.Wrapper.Net.Http.Exceptions.ServiceException">UserprefService.Update failed.</exception>
        public async Task<Response<bool>> UpdateAsync(string targetType, string targetID, UserPreference prefs)
        {
            // The path is built by concatenation, so a null or empty targetType or targetID leaves
            // an empty segment; prefs must not be null or the call fails before any request is
            // sent.
            var response = await Client.PostAsync(BaseUrl + "/" + targetType + "/" + targetID, prefs.ToStringContent());

            // The response body is not read on success; Success is set only from the status code.
            if (response.StatusCode == HttpStatusCode.OK) {
                return new Response<bool>() { Success = true };
            }

            Models.Response error = await ParseResponse(response);
            // The message is null when the v2 error shape is missing.
            throw new ServiceException(response.StatusCode, error?.Error?.Detail);
        }
    }
}
