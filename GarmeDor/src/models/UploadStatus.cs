namespace GarmeDor.models
{
    /// <summary>
    /// Progress of an UploadState, set by the file transfer as its parts go up.
    /// </summary>
    public enum UploadStatus
    {
        Pending,
        Uploading,
        Completed,
        Failed
    }
}
