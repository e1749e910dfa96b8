/*
 * Tracks one multipart upload: status, target URLs and the ETag of each finished part.
 */
using GarmeDor.models.assets;

namespace GarmeDor.models
{
    public class UploadState
    {
        public UploadStatus status;
        public RmpTempAssetUrl urlData;
        public string[] completedPartETags;

        public UploadState(RmpTempAssetUrl urlData)
        {
            status = UploadStatus.Pending;
            this.urlData = urlData;
            // One slot per part URL: 3 URLs give 3 slots, null gives none.
            completedPartETags = new string[urlData.multipart_urls?.Length ?? 0];
        }
    }
}
