namespace Microsoft.Synchronization.Offline
{
    /// <summary>
    /// Represents the type of action which was performed on the object
    /// </summary>
    internal enum ObjectAction
    {
        /// <summary>
        /// Any action other than a deletion is recorded as Update.
        /// </summary>
        Update,
        Delete
    }
}
