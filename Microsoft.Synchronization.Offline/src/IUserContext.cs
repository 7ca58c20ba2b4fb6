/*
 * Supplies the user id and authentication for service requests, as URI parameters or on the
 * request.
 */
namespace Microsoft.Synchronization.Offline
{
    using System.Net;

    public interface IUserContext
    {
        string UserId { get; }

        string GetUriAuthenticationParameters();

        void AddAuthenticationToRequest(HttpWebRequest request);

        void AuthenticationFailed();
    }
}
