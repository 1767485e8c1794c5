using System.Threading.Tasks;

namespace Lordezo.Wrapper.Net
{
    /// <summary>
    /// Supplies the bearer token of the shared client and renews it when the backend refuses it.
    /// </summary>
    public interface ITokenProvider
    {
        string AccessToken { get; }

        Task<bool> RefreshTokenAsync();
    }
}
