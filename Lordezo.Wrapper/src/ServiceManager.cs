using Lordezo.Wrapper.Models;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Lordezo.Wrapper.Services;
using Lordezo.Wrapper.Services.Base;
using Lordezo.Wrapper.Services.Base.Providers;

namespace Lordezo.Wrapper
{
    /// <summary>
    /// Manages Lordezo.Net Services.
    /// </summary>
    public class ServiceManager
    {
        // LordezoAPI Services
        private AuthService Auth { get; }
        /// <summary>
        /// Each service is created once per manager and reused for its whole life.
        /// </summary>
        private ConfigService Config { get; }
        private GroupService Group { get; } 
        private UserprefService Userpref { get; }
        private VoipService Voip { get; }
        private VoipV2Service VoipV2 { get; }

        /// <summary>
        /// Get/Set the timeout of each request from the sdk.
        /// </summary>
        public TimeSpan Timeout { get => ServiceConstants.DefaultServiceTimeout; set => ServiceConstants.DefaultServiceTimeout = value; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ServiceManager"/> class.
        /// </summary>
        public ServiceManager()
        {
            // Base addresses depend on ServiceConstants.LordezoBaseAddress, so Init should run
            // before any service call; whether that holds when the address is set after
            // construction depends on how LordezoServiceBase builds BaseUrl.
            Auth = new AuthService();
            Config = new ConfigService();
            Group = new GroupService();
            Userpref = new UserprefService();
            Voip = new VoipService();
            VoipV2 = new VoipV2Service();
        }

        /// <summary>
        /// Sets the default options to LordezoSDK.
        /// </summary>
        /// <param name="baseAddress">The base address.</param>
        public void Init(string baseAddress)
        {
            // Static, so the last Init call wins for all managers in the process.
            ServiceConstants.LordezoBaseAddress = baseAddress;
        }

        /// <summary>
        /// Sets the token information.
        /// This token will be used for services that require authorization.
        /// </summary>
        /// <param name="tokenInfo">The token information.</param>
        public void SetTokenInfo(TokenInfo tokenInfo)
        {
            // The manager is passed along with the token, and the stored token is what the
            // authorized services use afterwards.
            LordezoTokenProvider.SetTokenInfo(tokenInfo, this);
        }

        /// <summary>
        /// Refresh the token info using a refresh token.
        /// </summary>
        /// <param name="refreshToken">The refresh token.</param>
        /// <exception cref="Lordezo.Wrapper.Net.Http.Exceptions.ServiceException">AuthService.Refresh token failed.</exception>
        public async Task<TokenInfo> RefreshTokenAsync(string refreshToken)
        {
            // Returns new tokens but does not store them; call SetTokenInfo with the result to use
            // them.
            return await Auth.RefreshAsync(refreshToken);
        }

        #region Services.VoipService

        /// <summary>
        /// Creates the room asynchronous.
        /// </summary>
        /// <returns></returns>
        /// <exception cref="Lordezo.Wrapper.Net.Http.Exceptions.ServiceException">VoipService.CreateRoom failed.</exception>
        public async Task<CreateRoomResponse> CreateRoomAsync(CreateRoomRequest request, string token = null)
        {
            // token is optional and is passed through as given.
            return await Voip.CreateRoomAsync(request, token);
        }

        /// <summary>
        /// Creates the web room asynchronous.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns></returns>
        public async Task<CreateRoomResponse> CreateWebRoomAsync(CreateRoomRequest request)
        {
            return await Voip.CreateWebRoomAsync(request);
        }

        /// <summary>
        /// Declines a call asynchronous.
        /// </summary>
        /// <param name="roomId">Room Identifier</param>
        /// <returns>
        /// BaseResponse
        /// </returns>
        public async Task<BaseResponse> DeclineCallAsync(string roomId, string token)
        {
            return await Voip.DeclineCallAsync(roomId, token);
        }
        /// <summary>
        /// Gets the access key asynchronous.
        /// </summary>
        /// <param name="roomId">Room Identifier</param>
        /// <param name="tokenTtl">Token Time To Live (in seconds)</param>
        /// <returns></returns>
        /// <exception cref="Lordezo.Wrapper.Net.Http.Exceptions.ServiceException">VoipService.GetAccessKey failed.</exception>
        public async Task<CallAccessToken> GetAccessKeyAsync(string roomId, int tokenTtl = 86400)
        {
            // The default TTL of 86400 seconds is 24 hours.
            return await Voip.GetAccessKeyAsync(roomId, tokenTtl);
        }

        /// <summary>
        /// Gets the in progress rooms asynchronous.
        /// </summary>
        /// <returns></returns>
        /// <exception cref="Lordezo.Wrapper.Net.Http.Exceptions.ServiceException">VoipService.GetInProgressRooms failed.</exception>
        public async Task<InProgressRoomsResponse> GetInProgressRoomsAsync()
        {
            return await Voip.GetInProgressRoomsAsync();
        }

        /// <summary>
        /// Gets the room metadata asynchronous.
        /// </summary>
        /// <param name="roomId">Room Identifier</param>
        /// <returns>CreateRoomResponse</returns>
        /// <exception cref="Lordezo.Wrapper.Net.Http.Exceptions.ServiceException">VoipService.GetRoomMetadata failed.</exception>
        public async Task<CreateRoomResponse> GetRoomMetadataAsync(string roomId)
        {
            return await Voip.GetRoomMetadataAsync(roomId);
        }

        /// <summary>
        /// Initiates the call asynchronous.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns></returns>
        /// <exception cref="Lordezo.Wrapper.Net.Http.Exceptions.ServiceException">VoipService.InitiateCall failed.</exception>
        public async Task<BaseResponse> InitiateCallAsync(CallMessageRequest request)
        {
            return await Voip.InitiateCallAsync(request);
        }

        /// <summary>
        /// Removes the participant asynchronous.
        /// </summary>
        /// <param name="roomId">Room Identifier</param>
        /// <param name="userId">User Id</param>
        /// <returns></returns>
        /// <exception cref="Lordezo.Wrapper.Net.Http.Exceptions.ServiceException">VoipService.RemoveParticipant failed.</exception>
        public async Task<BaseResponse> RemoveParticipantAsync(string roomId, string userId)
        {
            return await Voip.RemoveParticipantAsync(roomId, userId);
        }

        /// <summary>
        /// Switches to video call.
        /// </summary>
        /// <param name="roomId">Room identifier</param>
        /// <returns>Response&lt;BaseResponse&gt;</returns>
        public async Task<Response<BaseResponse>> SwitchToVideoCallAsync(string roomId)
        {
            // The only call that goes through the v2 voip service, so it returns a Response
            // wrapper instead of BaseResponse.
            return await VoipV2.SwitchToVideoCallAsync(roomId);
        }

        /// <summary>
        /// Terminates the room asynchronous.
        /// </summary>
        /// <param name="roomId">Room Identifier</param>
        /// <returns></returns>
        /// <exception cref="Lordezo.Wrapper.Net.Http.Exceptions.ServiceException">VoipService.TerminateRoom failed.</exception>
        public async Task<BaseResponse> TerminateRoomAsync(string roomId)
        {
            return await Voip.TerminateRoomAsync(roomId);
        }

        /// <summary>
        /// Updates the participant data asynchronous.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns></returns>
        /// <exception cref="Lordezo.Wrapper.Net.Http.Exceptions.ServiceException">VoipService.UpdateParticipantData failed.</exception>
        public async Task<BaseResponse> UpdateParticipantDataAsync(UpdateParticipantDataRequest request)
        {
            return await Voip.UpdateParticipantDataAsync(request);
        }

        /// <summary>
        /// Updates the status of the room.
        /// </summary>
        /// <param name="roomId">Room Identifier</param>
        /// <param name="status">Room Status</param>
        /// <returns>BaseResponse</returns>
        public async Task<BaseResponse> UpdateStatusAsync(string roomId, string status)
        {
            return await Voip.UpdateStatusAsync(roomId, status);
        }

        /// <summary>
        /// Verifys the room password asynchronous.
        /// </summary>
        /// <param name="basicToken"></param>
        /// <param name="deviceId"></param>
        /// <param name="deviceType"></param>
        /// <param name="version"></param>
        /// <returns></returns>
        /// <exception cref="Lordezo.Wrapper.Net.Http.Exceptions.ServiceException">VoipService.VerifyRoomPassword failed.</exception>
        public async Task<VerifyRoomPasswordResponse> VerifyRoomPasswordAsync(string basicToken, string deviceId, string deviceType, string version)
        {
            return await Voip.VerifyRoomPasswordAsync(basicToken, deviceId, deviceType, version);
        }

        #endregion

        #region Services.ConfigService

        /// <summary>
        /// Gets the MQTT configuration.
        /// </summary>
        /// <returns>MqttConfig</returns>
        /// <exception cref="Lordezo.Wrapper.Net.Http.Exceptions.ServiceException">ConfigService.GetMqttConfiguration failed.</exception>
        public async Task<MqttConfig> GetMqttConfigurationAsync()
        {
            return await Config.GetMqttConfigurationAsync();
        }

        #endregion

        #region Services.AuthService

        /// <summary>
        /// Checks if phone number has been assigned to a user.
        /// Meanwhile, system sends an OTP code to the user. Then calls the /verify-sms endpoint 
        /// to establish a session
        /// </summary>
        /// <param name="phone">The phone.</param>
        /// <param name="deviceId">The device identifier.</param>
        /// <param name="deviceName">Name of the device.</param>
        /// <param name="deviceType">Type of the device.</param>
        /// <returns></returns>
        /// <exception cref="Lordezo.Wrapper.Net.Http.Exceptions.ServiceException">LoginSms failed.</exception>
        public async Task<VerifyTokenInfo> LoginSmsAsync(string phone, string deviceId, string deviceName, string deviceType)
        {
            // Returns a short-lived verify token that is to be passed to VerifySmsAsync together
            // with the OTP.
            return await Auth.LoginSmsAsync(phone, deviceId, deviceName, deviceType);
        }

        /// <summary>
        /// Verifies 6-digit OTP to produce access token.
        /// </summary>
        /// <param name="otp">The OTP code.</param>
        /// <param name="deviceId">The device identifier.</param>
        /// <param name="verifyToken">The verify token.</param>
        /// <returns>
        /// On success: UsertokenObject.
        /// On failure: result and message(is not null).
        /// </returns>
        /// <exception cref="Lordezo.Wrapper.Net.Http.Exceptions.ServiceException">VerifySms failed.</exception>
        public async Task<TokenInfo> VerifySmsAsync(string otp, string deviceId, string verifyToken)
        {
            return await Auth.VerifySmsAsync(otp, deviceId, verifyToken);
        }

        #endregion

        #region Services.Group

        /// <summary>
        /// Failures throw a ServiceException carrying the v2 error detail.
        /// </summary>
        public async Task<Response<Models.Group>> JoinGroupAsync(string shareUrlId)
        {
            return await Group.JoinGroupAsync(shareUrlId);
        }

        #endregion
        #region Services.Userprefs

        public async Task<Response<bool>> UpdatePrefAsync(string targetType, string targetID, UserPreference prefs)
        {
            // targetType and targetID are joined into the URL path as given.
            return await Userpref.UpdateAsync(targetType, targetID, prefs);
        }

        #endregion

        /// <summary>
        /// Updates the busy status of the room.
        /// </summary>
        /// <param name="roomId">Room Identifier</param>
        /// <returns>BaseResponse</returns>
        public async Task<BaseResponse> UpdateBusyStatusAsync(string roomId)
        {
            // Goes to the v1 voip service, unlike SwitchToVideoCallAsync.
            return await Voip.UpdateBusyStatusAsync(roomId);
        }
    }
}
