using System;
using Entities.Abstractions.Generics;
using Entities.Animation.Constraints;
using Entities.Animation.Layers;

namespace Entities.Animation
{
    /// <summary>
    /// A clip: named layers of actions played on a main target.
    /// </summary>
    public interface IClip
    {
        string Name { get; }
        Guid Guid { get; }
        EventList<BaseLayer> GetLayers();
        void RaiseChangeRequested();
        bool HasValidMainTarget();
        bool TryGetMainTargetEntity(out Entity entity);
        bool TryGetFirstLayerUsingConstraint<T>(out BaseLayer layer) where T : BaseConstraint;
    }
}
