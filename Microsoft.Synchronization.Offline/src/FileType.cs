namespace Microsoft.Synchronization.Offline
{
    /// <summary>
    /// Classifies a stored file by how its contents must be applied.
    /// </summary>
    internal enum FileType
    {
        /// <summary>
        /// This is a response from the server and must be applied as-such 
        /// </summary>
        Response,

        /// <summary>
        /// This is a colleciton which must be applied 
        /// </summary>
        Collection,

        /// <summary>
        /// This is a change which must be applied as-such
        /// </summary>
        Change,

        None
    }
}
