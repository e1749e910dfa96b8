namespace Entities.Animation.AnimXCurves.Filtering
{
    /// <summary>
    /// A filter that rewrites the keys of curves in place.
    /// </summary>
    public interface IFCurveFilter
    {
        int GetMinChannelsCount();
        int GetMaxChannelsCount();
        bool Filter(IAnimationCurve[] curves);
        bool Filter(IAnimationCurve animCurve);
    }
}
