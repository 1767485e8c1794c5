/*
 * Keeps the current token pair in static state that every instance shares, and renews it on
 * request. SetTokenInfo must supply the token and the ServiceManager first; until then, Token is
 * null and RefreshTokenAsync returns false. A refresh that throws UnauthorizedAccessException
 * raises the static TokenExpired event. Any other exception is swallowed, and both cases return
 * false.
 */
using Lordezo.Wrapper.Models;
using Lordezo.Wrapper.Net;
using System;
using System.Threading.Tasks;

namespace Lordezo.Wrapper.Services.Base.Providers
{
    public class LordezoTokenProvider : ITokenProvider
    {
        private static ServiceManager _serviceManager;
        private static TokenInfo Token { get; set; }
        public static event EventHandler<string> TokenExpired;
        public string AccessToken => Token?.AccessToken;

        public async Task<bool> RefreshTokenAsync()
        {
            try
            {
                if (Token == null || string.IsNullOrWhiteSpace(Token.RefreshToken))
                {
                    return false;
                }

                TokenInfo token = await _serviceManager.RefreshTokenAsync(Token.RefreshToken);
                // A null result leaves the old token in place and falls through to return false.
                if (token != null)
                {
                    Token = token;
                    return true;
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                TokenExpired?.Invoke(this, ex.Message);
            }
            catch (Exception)
            {
            }

            return false;
        }

        public static void SetTokenInfo(TokenInfo tokenInfo, ServiceManager serviceManager)
        {
            Token = tokenInfo;
            _serviceManager = serviceManager;
        }
    }
}
