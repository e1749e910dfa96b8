namespace GarmeDor
{
    /// <summary>
    /// Groups of token sources that are cancelled together through
    /// CancellationTokenSourceProvidersManager.
    /// </summary>
    public enum CancellationTokenSourceTypes
    {
        CancelOnRuntimeDispose,
        DownloadLibraryThumbnails
    }
}
