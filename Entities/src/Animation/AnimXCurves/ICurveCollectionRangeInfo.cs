using Entities.Helper;
using EntityTypes;

namespace Entities.Animation.AnimXCurves
{
    /// <summary>
    /// A curve collection that reports the time range and frame rate its curves cover.
    /// </summary>
    public interface ICurveCollectionRangeInfo
    {
        TimeRangeLong range { get; }
        TimeFrameRate rate { get; }
        void RequestTimeRangeUpdate();
    }
}
