/*
 * Root detail exposing a curve filter without any world. Its path prefix is only the filter's
 * runtime type name, so two filters of the same type share the same prefix.
 */
using Entities.Animation.AnimXCurves.Filtering;
using Entities.Connection;

namespace Entities.ExposedDetails.RootContainers 
{
    public class ExposedFilter : BaseExposedRootDetail 
    {
        public IFCurveFilter filter { get; private set; }

        public override object instance => filter;

        public ExposedFilter(IFCurveFilter filter) 
        {
            world = null; 
            this.filter = filter;
        }

        internal override string GetUniquePropertyTargetPathPrefix() 
        {
            return SerializedPropertyChange.BuildPath(new[] { filter.GetType().Name });
        }
    }
}
