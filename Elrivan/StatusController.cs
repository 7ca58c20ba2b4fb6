/*
 * Fetches a status string from one fixed URI asynchronously and hands it to a caller-supplied
 * callback. Each CheckStatus call uses its own WebClient and packs the callback and caller state
 * into a DownloadStringState, which travels as the download's user state. The completion handler
 * unpacks it and invokes the callback once, with either the response text or the error. Calls are
 * independent, so several checks can be in flight at once.
 */
using System;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;


namespace Elrivan.Ux
{
    public class StatusController
    {
        private Uri uri;

        /// <summary>
        /// Parses with the Uri constructor, which throws on a null or malformed string.
        /// </summary>
        public StatusController(string uri)
            : this( new Uri(uri))
        {
        }

        public StatusController(Uri uri)
        {
            this.uri = uri;
        }

        public void CheckStatus(StatusCheckCompleteCallback callback, object state)
        {
            WebClient client = new WebClient();
            // A fresh client per call means this handler only ever sees this call's completion.
            client.DownloadStringCompleted += new DownloadStringCompletedEventHandler(client_DownloadStringCompleted);

            // The download carries a single user-state object, so the callback and the caller's
            // state are wrapped together.
            client.DownloadStringAsync(uri, new DownloadStringState() { UserState = state, UserCallback = callback } );
        }

        void client_DownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            DownloadStringState state = (DownloadStringState)e.UserState;

            // On success Status holds the body and Error stays null; on failure Status is null and
            // Error is set.
            if (e.Error == null)
            {
                string result = e.Result;
                state.UserCallback(this, new StatusCheckCompleteState() { Status = result, State = state.UserState } );
            }
            else
            {
                state.UserCallback(this, new StatusCheckCompleteState() { Status = null, State = state.UserState, Error = e.Error } );
            }
        }
    }

    public class StatusCheckCompleteState : EventArgs
    {
        public string Status { get; set; }
        public object State { get; set; }
        public Exception Error { get; set; }
    }

    public delegate void StatusCheckCompleteCallback(StatusController controller, StatusCheckCompleteState state);

    /// <summary>
    /// Internal carrier used only to pass the callback and caller state through WebClient.
    /// </summary>
    class DownloadStringState
    {
        public object UserState { get; set; }
        public StatusCheckCompleteCallback UserCallback { get; set; }
    }
}
