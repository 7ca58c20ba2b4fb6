namespace Microsoft.Synchronization.Offline
{
    using System;
    using System.Threading;
    using System.Windows;

    /// <summary>
    /// Represents an IASyncResult from a BeginInvoke on a dispatcher.
    /// </summary>
    internal class DispatchAsyncResult : IAsyncResult
    {
        /// <summary>
        /// Actual state object provided by the client as part of BeginInvoke call.
        /// </summary>
        private object asyncState;

        /// <summary>
        /// Gets WaitHandle supporting waiting patterns.
        /// </summary>
        private ManualResetEvent waitHandle;

        /// <summary>
        /// Specifies whether this asynch operation completed synchronously.
        /// </summary>
        private bool completedSynchronously;

        /// <summary>
        /// Specifies whether this asynch operation is completed.
        /// </summary>
        private bool isCompleted;

        /// <summary>
        /// Synchronization root object.
        /// </summary>
        private readonly object syncRoot;

        /// <summary>
        /// Exception occurred during dispatch execution.
        /// </summary>
        private Exception exception;

        /// <summary>
        /// Callback to be invoked when results arrive.
        /// </summary>
        private AsyncCallback callback;

        /// <summary>
        /// Initializes DispatchAsynvResult
        /// </summary>
        /// <param name="asyncState">IAsyncResult state passed to this result.</param>
        /// <param name="callback">Callback to be executed on completion of this result.</param>
        public DispatchAsyncResult(object asyncState, AsyncCallback callback)
        {
            // The callback is queued unconditionally on completion, so it must not be null.
            this.asyncState = asyncState;
            this.syncRoot = new object();
            this.isCompleted = false;
            this.completedSynchronously = false;
            // Starts unsignaled; once Set it stays signaled, so waiters arriving after completion
            // return immediately.
            this.waitHandle = new ManualResetEvent(false);
            this.callback = callback;
        }

        #region IAsyncResult Members

        /// <summary>
        /// Gets the state object provided by the client to BeginInvoke
        /// </summary>
        public object AsyncState
        {
            get
            {
                return this.asyncState;
            }
        }

        /// <summary>
        /// Gets WaitHandle supporting waiting patterns.
        /// </summary>
        public WaitHandle AsyncWaitHandle
        {
            get
            {
                return this.waitHandle;
            }
        }

        /// <summary>
        /// Gets whether this asynch operation completed synchronously.
        /// </summary>
        public bool CompletedSynchronously
        {
            get
            {
                lock (this.syncRoot)
                {
                    return this.completedSynchronously;
                }
            }
        }

        /// <summary>
        /// Gets whether dispatch operation is completed.
        /// </summary>
        public bool IsCompleted
        {
            get
            {
                lock (this.syncRoot)
                {
                    return this.isCompleted;
                }
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Indicates completion of the operation.
        /// </summary>
        internal void Complete()
        {
            // Only the flag is updated under the lock; notification runs outside it so waiters and
            // the callback never contend for syncRoot.
            lock (this.syncRoot)
            {
                this.isCompleted = true;
            }

            this.NotifyComplete();
        }

        /// <summary>
        /// Reports error occurred during Dispatch operation.
        /// </summary>
        /// <param name="exception">Exception occurred.</param>
        internal void SetException(Exception exception)
        {
            // The exception and the completed flag are written under one lock, so IsCompleted
            // never turns true before the exception is stored.
            lock (this.syncRoot)
            {
                this.isCompleted = true;
                this.exception = exception;
            }

            this.NotifyComplete();
        }

        /// <summary>
        /// Gets exception that occurred in the callback.
        /// </summary>
        internal Exception Exception
        {
            // Null after Complete; only SetException assigns it. It is read without the lock, so
            // read it after completion is signaled, for example inside the callback.
            get { return this.exception; }
        }
        #endregion

        /// <summary>
        /// Notifies completion of the task.
        /// </summary>
        private void NotifyComplete()
        {
            // Each call to Complete or SetException signals again and queues the callback again,
            // so call only one of them, once. The handle is set before dispatching, so waiters are
            // released without waiting for the UI dispatcher. The callback always runs on the
            // dispatcher thread, never on the completing thread.
            this.waitHandle.Set();
            Deployment.Current.Dispatcher.BeginInvoke(() => this.callback(this));
        }
    }
}
