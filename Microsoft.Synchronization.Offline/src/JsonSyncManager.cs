/*
 * Runs one synchronization round with the sync service as a chain of asynchronous HTTP callbacks
 * that carry JSON. Sync starts the round. If the cache has an anchor, local changes from writable
 * tables are posted to UploadChanges and then finalized. GetChanges is then posted repeatedly, and
 * each batch is applied to the cache and queued for writing to disk, until a batch is smaller than
 * OfflineDataCache.BatchSize. Every step passes its exceptions to HandleSyncException, which ends
 * the round as failed. syncActive and syncEvent track a running round, and Dispose clears
 * continueSync so the next step throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Threading;

namespace Microsoft.Synchronization.Offline
{
    class JsonSyncManager : IWebSyncManager, IDisposable
    {
        private OfflineDataCache cache;
        /// <summary>
        /// True from the start of a round in Sync until the round finishes or fails; a Sync call
        /// made while it is true does nothing.
        /// </summary>
        private bool syncActive;
        /// <summary>
        /// Starts signaled so that Dispose returns at once when no round has run. It is reset when
        /// a round starts and set when the round ends, whether it succeeded or failed.
        /// </summary>
        private ManualResetEvent syncEvent;
        private bool disposed;
        /// <summary>
        /// Cleared only by CancelSync. Once it is false, every later CheckForSyncCancel throws, so
        /// any new round fails at its first step.
        /// </summary>
        private bool continueSync;

        public JsonSyncManager(OfflineDataCache cache)
        {
            this.cache = cache;
            this.syncActive = false;
            this.syncEvent = new ManualResetEvent(true);
            this.disposed = false;
            this.continueSync = true;
        }


        /// <summary>
        /// Starts a round only when the cache reports an authenticated user, an available network
        /// and no round already running; otherwise it returns without notice. Local changes are
        /// gathered on the caller's thread, and the rest runs in request callbacks.
        /// </summary>
        public void Sync()
        {
            if (cache.IsAuthenticated
                && cache.IsNetworkAvailable
                && !syncActive)
            {
                syncEvent.Reset();
                this.syncActive = true;
                cache.NotifySyncStarted(new SyncStartedEventArgs());
                UploadChanges(new SyncCompleteEventArgs());
            }
        }

        public void AddTableMapping<T>(string tableName, Func<T, object> keyDelegate)
        {
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void UploadChanges(SyncCompleteEventArgs args)
        {
            try
            {
                CheckForSyncCancel();
                // With a null or empty anchor the upload step is skipped and the round goes
                // straight to downloading.
                if (!string.IsNullOrEmpty(cache.Anchor))
                {
                    JsonServiceChanges uploadChanges = new JsonServiceChanges();
                    // AddChanges fills this per writable table, keyed by table name.
                    // FinalizeUpload hands each entry back to that table's CompleteUpload once the
                    // server has accepted the upload.
                    Dictionary<string, IEnumerable> originalItems = new Dictionary<string, IEnumerable>();
                    foreach (OfflineDataCollection col in cache.Tables.Values)
                    {
                        if (!col.IsReadOnly)
                        {
                            col.AddChanges(uploadChanges, originalItems);
                        }
                    }

                    string parameters = cache.UserContext.GetUriAuthenticationParameters();

                    DoUploadChangesRequest(parameters, uploadChanges, originalItems, args);
                }
                else
                {
                    RequestChanges(args);
                }
            }
            catch (Exception e)
            {
                HandleSyncException(e, args);
            }
        }

        private void DoUploadChangesRequest(string parameters, JsonServiceChanges changes, Dictionary<string, IEnumerable> items,
                                            SyncCompleteEventArgs args)
        {
            try
            {
                CheckForSyncCancel();
                string requestUri = "UploadChanges/" + cache.ClientInfo.ClientId;
                if (!string.IsNullOrEmpty(parameters))
                {
                    requestUri += "?" + parameters;
                }

                Uri uri = new Uri(cache.ServiceAddress, requestUri);

                // The state object carries the request, the changes, the original items and the
                // shared event args through the following callbacks.
                var webRequest = System.Net.Browser.WebRequestCreator.ClientHttp.Create(uri) as HttpWebRequest;

                webRequest.ContentType = "text/json";
                webRequest.Method = "POST";

                cache.UserContext.AddAuthenticationToRequest(webRequest);

                webRequest.BeginGetRequestStream(new AsyncCallback(GetUploadRequestStreamComplete), new UploadJsonStreamRequestState()
                                                                                                     {
                                                                                                         Changes = changes,
                                                                                                         Request = webRequest,
                                                                                                         Items = items,
                                                                                                         EventArgs = args
                                                                                                     });
            }
            catch (Exception e)
            {
                HandleSyncException(e, args);
            }
        }


        private void GetUploadRequestStreamComplete(IAsyncResult asyncResult)
        {
            UploadJsonStreamRequestState state = asyncResult.AsyncState as UploadJsonStreamRequestState;
            try
            {
                CheckForSyncCancel();
                // The using block closes the body stream before BeginGetResponse is called.
                using (Stream postStream = state.Request.EndGetRequestStream(asyncResult))
                {
                    DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(JsonServiceChanges));
                    ser.WriteObject(postStream, state.Changes);
                }

                state.Request.BeginGetResponse(new AsyncCallback(UploadRequestComplete), state);
            }
            catch (Exception e)
            {
                HandleSyncException(e, state.EventArgs);
            }
        }

        private void UploadRequestComplete(IAsyncResult asyncResult)
        {
            UploadJsonStreamRequestState state = asyncResult.AsyncState as UploadJsonStreamRequestState;
            HttpWebRequest webRequest = state.Request;
            try
            {
                CheckForSyncCancel();
                // EndGetResponse throws WebException for error statuses, and the catch passes it
                // to HandleSyncException. The response body is never read.
                HttpWebResponse webResponse = webRequest.EndGetResponse(asyncResult) as HttpWebResponse;
                webResponse.Close();
                cache.TryNotifyOnlineStatusChanged(true);

                // Update identity columns
                FinalizeUpload(state.Items);

                // Counts items over all uploaded tables; for example, tables with 3 and 2 changes
                // give 5.
                state.EventArgs.ChangesUploaded = state.Changes.Tables.Values.Select(v => v.Count).Sum();

                RequestChanges(state.EventArgs);
            }
            catch (Exception e)
            {
                HandleSyncException(e, state.EventArgs);
            }
        }

        private void RequestChanges(SyncCompleteEventArgs eventArgs)
        {
            try
            {
                CheckForSyncCancel();
                string requestUri = "GetChanges/" + cache.ClientInfo.ClientId;

                string parameters = cache.UserContext.GetUriAuthenticationParameters();
                if (!string.IsNullOrEmpty(parameters))
                {
                    requestUri += "?" + parameters;
                }

                Uri uri = new Uri(cache.ServiceAddress, requestUri);
                var webRequest = System.Net.Browser.WebRequestCreator.ClientHttp.Create(uri) as HttpWebRequest;
                webRequest.Method = "POST";
                // ContentType is set only when GetChangesRequestStreamComplete will write the
                // anchor as the body.
                if (!string.IsNullOrEmpty(cache.Anchor))
                {
                    webRequest.ContentType = "text/json";
                }

                cache.UserContext.AddAuthenticationToRequest(webRequest);

                DownloadRequestState state = new DownloadRequestState()
                                             {
                                                 EventArgs = eventArgs,
                                                 Request = webRequest
                                             };

                webRequest.BeginGetRequestStream(new AsyncCallback(GetChangesRequestStreamComplete), state);
            }
            catch (Exception e)
            {
                HandleSyncException(e, eventArgs);
            }
        }

        private void GetChangesRequestStreamComplete(IAsyncResult asyncResult)
        {
            DownloadRequestState state = asyncResult.AsyncState as DownloadRequestState;
            try
            {
                CheckForSyncCancel();
                HttpWebRequest request = state.Request;

                using (Stream postStream = request.EndGetRequestStream(asyncResult))
                {
                    if (!string.IsNullOrEmpty(cache.Anchor))
                    {
                        // Write anchor
                        using (var writer = new StreamWriter(postStream))
                        {
                            // The anchor is sent as a JSON string literal: anchor abc becomes the
                            // body "abc", quotes included. With no anchor the body stays empty.
                            writer.Write('"');
                            writer.Write(cache.Anchor);
                            writer.Write('"');
                            writer.Flush();
                            postStream.Flush();
                        }
                    }
                }

                request.BeginGetResponse(new AsyncCallback(GetChangesResponseComplete), state);
            }
            catch (Exception e)
            {
                HandleSyncException(e, state.EventArgs);
            }
        }

        private void GetChangesResponseComplete(IAsyncResult asyncResult)
        {
            DownloadRequestState state = asyncResult.AsyncState as DownloadRequestState;
            try
            {
                CheckForSyncCancel();
                HttpWebRequest webRequest = state.Request;
                HttpWebResponse webResponse = webRequest.EndGetResponse(asyncResult) as HttpWebResponse;
                cache.TryNotifyOnlineStatusChanged(true);

                JsonServiceChanges newChanges;
                using (Stream responseStream = webResponse.GetResponseStream())
                {
                    DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(JsonServiceChanges));
                    newChanges = ser.ReadObject(responseStream) as JsonServiceChanges;
                }

                int changeCount = newChanges.Tables.Values.Select(v => v.Count).Sum();
                // Make changes in the DB
                this.cache.ProcessChanges(newChanges);

                // Accumulates across batches. For example, with BatchSize 100 and batches of 100,
                // 100 and 40 changes, three GetChanges requests are made and the total ends at
                // 240. The disk write queued next runs on the thread pool alongside any following
                // requests.
                state.EventArgs.ChangesDownloaded += changeCount;

                // Save the data on the disk
                ThreadPool.QueueUserWorkItem(WriteResponseThreadCallback, newChanges);

                // A full batch leads to another request. Any smaller count, including zero, ends
                // the round.
                if (changeCount == OfflineDataCache.BatchSize)
                {
                    // Request more changes
                    RequestChanges(state.EventArgs);
                }
                else
                {
                    // SyncSucceeded is set, and NotifySyncCompleted is called, only when
                    // SyncCompleted has a handler.
                    syncActive = false;
                    if (cache.SyncCompleted != null)
                    {
                        state.EventArgs.SyncSucceeded = true;
                        cache.NotifySyncCompleted(state.EventArgs);
                    }
                    syncEvent.Set();
                }
            }
            catch (Exception e)
            {
                HandleSyncException(e, state.EventArgs);
            }
        }

        private void FinalizeUpload(Dictionary<string, IEnumerable> items)
        {
            // Update identity columns
            foreach (KeyValuePair<string, IEnumerable> kvp in items)
            {
                // Looks up each table by the name key that AddChanges put in the dictionary.
                cache.Tables[kvp.Key].CompleteUpload(kvp.Value);
            }
        }

        /// <summary>
        /// Ends a round as failed whenever a step throws, including the cancellation thrown by
        /// CheckForSyncCancel. A 403 response marks the cache unauthenticated, so later Sync calls
        /// do nothing until IsAuthenticated is true again. A 404 response reports the cache
        /// offline. Other errors only fail the round.
        /// </summary>
        private void HandleSyncException(Exception e, SyncCompleteEventArgs eventArgs)
        {
            if (e is WebException)
            {
                WebException webException = (WebException)e;

                var webResponse = webException.Response as HttpWebResponse;
                if (webResponse != null && webResponse.StatusCode == HttpStatusCode.Forbidden)
                {
                    cache.IsAuthenticated = false;
                    cache.UserContext.AuthenticationFailed();
                }
                else if (webResponse != null && webResponse.StatusCode == HttpStatusCode.NotFound)
                {
                    cache.TryNotifyOnlineStatusChanged(false);
                }
            }

            eventArgs.SyncSucceeded = false;
            eventArgs.Exception = e;
            syncActive = false;
            cache.NotifySyncCompleted(eventArgs);
            syncEvent.Set();
        }

        /// <summary>
        /// Thread-pool entry point that passes a downloaded JsonServiceChanges to the disk manager.
        /// </summary>
        internal void WriteResponseThreadCallback(object state)
        {
            cache.DiskManager.WriteResponse(state);
        }

        /// <summary>
        /// Cancellation takes effect only at the next CheckForSyncCancel, so a request already in
        /// flight still completes. Dispose waits at most 1000 ms for the round to end and closes
        /// syncEvent only if it did. disposed is set either way, so a second Dispose does nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    CancelSync();
                    if (this.syncEvent.WaitOne(1000))
                    {
                        // no sync is left to set it
                        this.syncEvent.Close();
                    }
                }

                this.disposed = true;
            }
        }

        private void CancelSync()
        {
            this.continueSync = false;
        }

        private void CheckForSyncCancel()
        {
            if (!continueSync)
            {
                // Thrown inside a step's try block, so that step's catch reports it through
                // HandleSyncException as a failed round.
                throw new OfflineCacheException("Sync cancelled");
            }
        }

    }
}
