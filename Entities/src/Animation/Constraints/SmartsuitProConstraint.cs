/*
 * Drives a Newton character's body from a Smartsuit Pro component on each frame the constraint is
 * active. Execute resolves both references from the animatables and applies the suit's heading
 * correction. It then poses the Newton from the suit's sensors, optionally applies an arm pose
 * correction, and marks the humanoid's body layer active. DeExecute clears that mark. The two
 * references are reached by slot index, and Copy duplicates the source reference so a clone
 * resolves its suit on its own.
 */
using System;
using MessagePack;
using Entities.Abstractions.Helper;
using EntityTypes.ExposedDetails.Attributes;
using Entities.Components;
using Entities.Components.LiveInput;
using Entities.Persistence.IWorld;
using Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro;
using Entities.Helper;
using Entities.Persistence;
using Serilog;

using Vector3 = System.Numerics.Vector3;
using Color = EntityTypes.Color.Color;

namespace Entities.Animation.Constraints
{
    /// <summary>
    /// Poses the whole Newton skeleton from a Smartsuit Pro source. Slot 0 is the Newton and slot 1
    /// is the suit.
    /// </summary>
    [MessagePackObject(false)]
    public class SmartsuitProConstraint : ComponentConstraint<NewtonComponent>
    {
        #region ExposedProperties
        [IgnoreMember]
        public override string FriendlyName => "Smartsuit Pro";

        [IgnoreMember]
        public override int componentCount => 2;

        /// <summary>
        /// Serialized under the key source1. The setter is private, so within this class only Copy
        /// replaces the reference object.
        /// </summary>
        [ExposedProperty("Source", false, false), Key("source1")]
        public ConstraintComponentReference<SmartsuitProComponent> sourceComponent { get; private set; } = new ConstraintComponentReference<SmartsuitProComponent>();

        /// <summary>
        /// On by default. Setting it to false skips the arm correction whatever the Newton's own
        /// arm distortion setting is.
        /// </summary>
        [ExposedProperty("standardPoseCorrection", false, false), Key("standardPoseCorrection")] public bool standardPoseCorrection = true;
        /// <summary>
        /// Not serialized, so it loads as false. Its only use is being forwarded to the arm
        /// correction call.
        /// </summary>
        [IgnoreMember, ExposedProperty("Debug Draw", false, false)] public bool DebugDraw = false;


        #endregion

        #region Private Data

        [IgnoreMember]
        private readonly ILogger _logger;

        #endregion

        #region MonoBehaviour
        public SmartsuitProConstraint()
        {
            _logger = Logger.GetLogger<SmartsuitProConstraint>();
        }
        #endregion
        #region Public Functions
        public override void Execute(ReadOnlySpan<BaseAnimatableReference> animatables, bool forceExecute = false)
        {
            // forceExecute lets a caller pose the body even while the constraint is inactive.
            if (!forceExecute && !isConstraintActive) return;

            var newtonComponent = constrainedComponent.GetReferencedComponent(animatables);
            var sourceComponentReference = sourceComponent.GetReferencedComponent(animatables);
            
            // If either reference is missing, the frame is skipped before the body layer flag is
            // touched, and the miss is logged only at Verbose level.
            if (newtonComponent == null || sourceComponentReference == null)
            {
                _logger.Verbose($"SmartsuitProConstraint: Could not find components constrained: {constrainedComponent.fullPath}; source: {sourceComponent.fullPath} for Constraint.");
                return;
            }

            // The heading correction runs before posing, so the pose uses the corrected sensors.
            sourceComponentReference.ApplyForwardDirectionCorrection();
            SmartsuitProNewtonRelations.PoseNewtonWithSmartsuitProSensors(sourceComponentReference, newtonComponent, false, false);

            // Arm correction needs both this flag and the Newton's arm distortion setting.
            if (standardPoseCorrection && newtonComponent.smartsuitProArmDistortion)
            {
                SmartsuitProNewtonRelations.PoseCorrectionOnNewtonWithSmartsuit(sourceComponentReference, newtonComponent, DebugDraw);
            }
            // This is set each frame while active, and cleared again in DeExecute.
            newtonComponent.humanoidComponent.IsBodyLayerActive = true;
        }

        public override void DeExecute(ReadOnlySpan<BaseAnimatableReference> animatables)
        {
            // The base cleanup runs first. The flag that Execute set is then cleared if the Newton
            // still resolves.
            base.DeExecute(animatables);

            var newton = constrainedComponent.GetReferencedComponent(animatables);
            // If the Newton cannot be resolved, the body layer flag stays as it was.
            if (newton != null)
            {
                newton.humanoidComponent.IsBodyLayerActive = false;
            }
        }

        /// <summary>
        /// Maps slot 0 to the constrained Newton and slot 1 to the suit source. Any other index
        /// yields null and false.
        /// </summary>
        protected override bool TryGetConstraintComponentReferenceByIndex(int index, out IConstraintComponentReference componentreference)
        {
            switch (index)
            {
                case 0: componentreference = constrainedComponent; return true;
                case 1: componentreference = sourceComponent; return true;
            }

            componentreference = null;
            return false;
        }

        public override BaseConstraint Copy()
        {
            var copied = (SmartsuitProConstraint)base.Copy();
            // Without this copy, the clone and this instance would share one source reference
            // object.
            copied.sourceComponent = (ConstraintComponentReference<SmartsuitProComponent>)sourceComponent.Copy();
            return copied;
        }
        #endregion
    }
}
