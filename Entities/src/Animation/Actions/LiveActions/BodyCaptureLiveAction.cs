/*
 * Abstract live action for body capture devices that adds a serialized reference to a paired
 * Newton component. When dependencies are resolved, the base target reference is resolved first
 * and this paired reference after it.
 */
using Entities.Animation.Actions.LiveFrameCache;
using Entities.Animation.AnimatablePaths;
using Entities.Animation.AnimXCurves;
using Entities.Animation.Constraints;
using Entities.Animation.Layers;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Components.Animation.IK;
using Entities.Components.LiveInput;
using Entities.Components.Reference;
using Entities.ExposedDetails;
using EntityTypes.ExposedDetails.Attributes;
using Entities.Exceptions;
using Entities.Helper;
using Entities.Persistence;
using Entities.Persistence.IWorld;
using MessagePack;
using Serilog;

namespace Entities.Animation.Actions.LiveActions
{
    [MessagePackObject(false)]
    public abstract class BodyCaptureLiveAction : BaseLiveAction
    {
        [Key("newtonRef")]
        [ExposedProperty("Paired Newton")]
        public readonly ComponentReference<NewtonComponent> pairedNewtonReference = new ComponentReference<NewtonComponent>();

        protected BodyCaptureLiveAction() { }

        public BodyCaptureLiveAction(string name, string deviceID, int pluginID, ILogger logger = null) : base(name, deviceID, pluginID, logger)
        {
        }

        public override void ResolveDependencies(IWorldOfEntities world)
        {
            base.ResolveDependencies(world);
            // The paired reference is resolved only here, after the base class resolves the live
            // target, so it is unset until dependency resolution runs.
            pairedNewtonReference.Deserialize(world);
        }
    }
}
