using System;
using System.Collections.Generic;
using EntityTypes;
using Entities.Animation.Actions.LiveActions;
using Entities.Animation.ClipPlayer;
using Entities.Components;
using Entities.Components.Animation;

namespace Entities.Persistence.IWorld
{
    /// <summary>
    /// The world as its entities, components, clips and live actions see it; implemented by
    /// <see cref="WorldBase"/>.
    /// </summary>
    public interface IWorldOfEntities
    {
        WorldIndexer Indexer { get; }

        IReadOnlyList<Entity> Entities { get; }

        void AddEntityAsRoot(Entity entity);

        IClipPlayer GetClipPlayerByID(Guid guid);

        void Remove(Entity entity);

        void IndexHierarchy(Entity entity);

        void ResolveWorldDependencies();

        Entity GetEntityByID(Guid id);

        EntityComponent GetComponentByID(Guid id);

        BaseLiveAction FindLiveActionFor(AnimatableComponent animatable);

        void FireInTheEndOfPipeline(Action<TimeLong> action);

        /// <summary>
        /// Check the result before using activeClip; it pairs with SetActiveClip and
        /// RemoveActiveClip.
        /// </summary>
        bool TryGetActiveClip(out IClipPlayer activeClip);

        void SetActiveClip(IClipPlayer clip);

        void RemoveActiveClip();
    }
}
