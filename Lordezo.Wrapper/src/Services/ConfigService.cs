using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

using Newtonsoft.Json;

using Lordezo.Wrapper.Models;
using Lordezo.Wrapper.Net.Http.Exceptions;
using Lordezo.Wrapper.Services.Base;

namespace Lordezo.Wrapper.Services
{
    /// <summary>
    /// Provides endpoints to retrieve lordezo configuration.
    /// </summary>
    public class ConfigService : LordezoServiceBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigService" /> class.
        /// </summary>
        public ConfigService() : base("config") { }

        /// <summary>
        /// Gets the MQTT configuration.
        /// </summary>
        /// <returns>MqttConfig</returns>
        /// <exception cref="Lordezo.Wrapper.Net.Http.Exceptions.ServiceException">ConfigService.GetMqttConfiguration failed.</exception>
        public async Task<MqttConfig> GetMqttConfigurationAsync()
        {
            // Uses the shared authorized Client, so a token should be set through
            // ServiceManager.SetTokenInfo before this call.
            HttpResponseMessage response = await Client.GetAsync(BaseUrl + "/mqtt");
            // Any status other than 200 is treated as failure.
            if (response.StatusCode == HttpStatusCode.OK)
            {
                string content = await response.Content.ReadAsStringAsync();
                return JsonConvert.DeserializeObject<MqttConfig>(content);
            }

            BaseResponse error = await ParseErrorResponse(response);
            // error is null when the body is not a BaseResponse, and the exception then carries
            // only the status code.
            throw new ServiceException(response.StatusCode, error?.Message);
        }
    }
}
