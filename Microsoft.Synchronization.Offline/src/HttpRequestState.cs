/*
 * Holds the state carried through one asynchronous web call: the HttpWebRequest, the completion
 * event args to fill in and, for uploads, the batch being sent.
 */
namespace Microsoft.Synchronization.Offline
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Net;

    internal class UploadJsonStreamRequestState
    {
        public JsonServiceChanges Changes { get; set; }
        public HttpWebRequest Request { get; set; }
        /// <summary>
        /// Holds the per-table objects that went into Changes, keyed by table name.
        /// </summary>
        public Dictionary<String, IEnumerable> Items { get; set; }
        public SyncCompleteEventArgs EventArgs { get; set; }
    }

    internal class UploadOdataStreamRequestState
    {
        public ODataServiceChanges Changes { get; set; }
        public HttpWebRequest Request { get; set; }
        public SyncCompleteEventArgs EventArgs { get; set; }
    }

    internal class DownloadRequestState
    {
        public HttpWebRequest Request { get; set; }

        public SyncCompleteEventArgs EventArgs { get; set; }
    }
}
