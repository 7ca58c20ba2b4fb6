using System;
using System.Net;
using Microsoft.Synchronization.Offline;

namespace Elrivan.Ux
{
    /// <summary>
    /// The user that the offline cache syncs for. The planner has no sign-in, so the user is only a name
    /// that tells one user's cache from another's, and requests carry no credentials.
    /// </summary>
    public class UserContext : IUserContext
    {
        private string user;

        public UserContext(string user)
        {
            this.user = user;
        }

        public string UserId
        {
            get { return user; }
        }

        public string GetUriAuthenticationParameters()
        {
            // Null means nothing is appended to the request URIs, since the sync manager checks
            // for null or empty.
            return null;
        }

        public void AddAuthenticationToRequest(HttpWebRequest request)
        {
        }

        /// <summary>
        /// Nothing to undo. The sync manager itself marks the cache unauthenticated on a 403.
        /// </summary>
        public void AuthenticationFailed()
        {
        }
    }
}
