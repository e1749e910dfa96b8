using EntityTypes;
using EntityTypes.LiveInputFrames;

namespace Entities.Animation.Actions.LiveFrameCache
{
    /// <summary>
    /// Records the frames of a live input into curves.
    /// </summary>
    public interface IBaseLiveFrameCache
    {
        bool IsCacheAllocated();
        void FreeCurvesCache();
        bool AreCurvesEmpty();
        /// <summary>
        /// Returns false when the curves could not be prepared; SmartgloveLiveAction then frees the
        /// cache.
        /// </summary>
        bool TryPrepareRecordingCurvesCache(AddCurveToActionOptions options);
        void RecordComponent(Entity syncedRootEntity, TimeLong timeStamp);
        void RecordFrame(Entity syncedRootEntity, TimeLong timeStamp, BaseLiveInputFrame frame, double fraction = 1d);
        void FinishRecording(TimeLong duration);
    }
}
