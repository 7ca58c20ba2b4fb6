namespace Microsoft.Synchronization.Offline
{
    /// <summary>
    /// Event handler type for monitoring the status of the client's internet connectivity
    /// </summary>
    /// <param name="isOnline">Whether the client is connected to the internet</param>
    public delegate void OnlineStatusChanged(bool isOnline);
}
