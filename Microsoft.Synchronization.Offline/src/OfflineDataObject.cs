/*
 * Base class for cached entities that reports its own update or deletion to any ObjectChanged
 * subscriber, passing itself and the action in OfflineDataObjectChangedEventArgs. Derived classes
 * call the protected Update after changing data, while Delete is public. With no subscriber,
 * either call only builds the event arguments and returns.
 */
using System;

namespace Microsoft.Synchronization.Offline
{
    internal class OfflineDataObjectChangedEventArgs : EventArgs
    {
        internal OfflineDataObject Data { get; set; }
        internal ObjectAction Action { get; set; }
    }

    public class OfflineDataObject
    {
        internal EventHandler<OfflineDataObjectChangedEventArgs> ObjectChanged;

        protected OfflineDataObject()
        {
        }

        protected void Update()
        {
            OfflineDataObjectChangedEventArgs e = new OfflineDataObjectChangedEventArgs { Action = ObjectAction.Update, Data = this };
            if (ObjectChanged != null)
            {
                ObjectChanged(this, e);
            }
        }

        public void Delete()
        {
            OfflineDataObjectChangedEventArgs e = new OfflineDataObjectChangedEventArgs { Action = ObjectAction.Delete, Data = this };
            if (ObjectChanged != null)
            {
                ObjectChanged(this, e);
            }
        }
    }
}
