/*
 * Pairs two foot analyzers, one per leg, and drives them together from the suit's foot and
 * lower-leg sensors. PlaybackTimeless compares how low each foot sits, updates each analyzer with
 * its own foot and shin sensors, then gives each foot the other's new phase for use on the next
 * call. Store and Retreive keep a serialized copy of both analyzers' runtime state and put it back
 * once. The lock queries and path getters expose each analyzer's isLocked flag to callers and to
 * animation.
 */
using Entities.Animation.AnimatablePaths;
using Entities.Components.Animation;
using Entities.Components.LiveInput;
using Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro;
using MessagePack;
using Entities.Components.Reference;
using EntityTypes.ExposedDetails.Attributes;



namespace Entities.Components.Locomotion
{
    [MessagePackObject(false)]
    public class BipedGaitContainerComponent : DependableEntityComponent
    {
        /// <summary>
        /// Serialized under this key; LeftFootAnalyzer reads the analyzer through this reference's
        /// component.
        /// </summary>
        [MessagePack.Key("leftFootAnalyzerReference")]
        public readonly ComponentReference<BipedGaitFootAnalyzerComponent> leftFootAnalyzerReference = new ComponentReference<BipedGaitFootAnalyzerComponent>();

        /// <summary>
        /// Holds the left analyzer's bytes from Store until Retreive uses them; it is excluded from
        /// serialization of this component.
        /// </summary>
        [IgnoreMember]
        public byte[] leftFootRecordingState { get; set; } = null;
        
        [IgnoreMember]
        [ExposedProperty("Left Foot Analyzer", false, false)]
        public BipedGaitFootAnalyzerComponent LeftFootAnalyzer => leftFootAnalyzerReference.component;

        [MessagePack.Key("rightFootAnalyzerReference")]
        public readonly ComponentReference<BipedGaitFootAnalyzerComponent> rightFootAnalyzerReference = new ComponentReference<BipedGaitFootAnalyzerComponent>();

        [IgnoreMember]
        public byte[] rightFootRecordingState { get; set; } = null;

        [IgnoreMember]
        [ExposedProperty("Right Foot Analyzer", false, false)]
        public BipedGaitFootAnalyzerComponent RightFootAnalyzer => rightFootAnalyzerReference.component;

        [IgnoreMember]
        public override string FriendlyName => "Biped Gait Container";

        public bool IsLeftFootLocked() => LeftFootAnalyzer.isLocked;
        public bool IsRightFootLocked() => RightFootAnalyzer.isLocked;

        public void PlaybackTimeless(SmartsuitProComponent smartsuitProComponent)
        {
            MCUSensorComponent leftFootIMU = smartsuitProComponent.GetMCUComponentForSensorType(SmartsuitMCUSensorType.LeftFoot);
            MCUSensorComponent leftShinIMU = smartsuitProComponent.GetMCUComponentForSensorType(SmartsuitMCUSensorType.LeftLowerLeg);
            MCUSensorComponent rightFootIMU = smartsuitProComponent.GetMCUComponentForSensorType(SmartsuitMCUSensorType.RightFoot);
            MCUSensorComponent rightShinIMU = smartsuitProComponent.GetMCUComponentForSensorType(SmartsuitMCUSensorType.RightLowerLeg);

            // All four sensors must resolve; if any is missing the call does nothing, leaving both
            // analyzers and their otherFootPhase untouched.
            if (leftFootIMU != null && leftShinIMU != null && rightFootIMU != null && rightShinIMU != null)
            {
                float leftFootLowestPointHeight = LeftFootAnalyzer.LowestWorldPoint().Y;
                float rightFootLowestPointHeight = RightFootAnalyzer.LowestWorldPoint().Y;
                // A foot counts as below the other when its lowest point is under the other's plus
                // 0.1, so both flags are true while the heights are within 0.1 of each other.
                // Example: left 0.00 and right 0.05 give true and true; left 0.00 and right 0.20
                // give left true and right false, since 0.20 < 0.10 fails.
                float yThreshold = 0.1f;

                bool isLeftFootBelowRightFoot = leftFootLowestPointHeight < (rightFootLowestPointHeight + yThreshold);
                bool isRightFootBelowLeftFoot = rightFootLowestPointHeight < (leftFootLowestPointHeight + yThreshold);

                LeftFootAnalyzer.Update(leftFootIMU, leftShinIMU, isLeftFootBelowRightFoot);
                RightFootAnalyzer.Update(rightFootIMU, rightShinIMU, isRightFootBelowLeftFoot);

                // Exchanged only after both updates, so during each Update a foot sees the other's
                // phase from the previous call; moving these above the updates would let only one
                // foot see the other's fresh phase.
                LeftFootAnalyzer.otherFootPhase = RightFootAnalyzer.footPhase;
                RightFootAnalyzer.otherFootPhase = LeftFootAnalyzer.footPhase;
            }
        }

        public void Reset()
        {
            LeftFootAnalyzer.Reset();
            RightFootAnalyzer.Reset();
        }

        public void Store()
        {
            leftFootRecordingState = LeftFootAnalyzer.StoreRuntimeState();
            rightFootRecordingState = RightFootAnalyzer.StoreRuntimeState();
        }

        /// <summary>
        /// Restores only when both stored states exist, then clears them, so a second call without
        /// a new Store does nothing.
        /// </summary>
        public void Retreive()
        {
            if (leftFootRecordingState == null || rightFootRecordingState == null)
                return;

            LeftFootAnalyzer.RestoreRuntimeState(leftFootRecordingState);
            RightFootAnalyzer.RestoreRuntimeState(rightFootRecordingState);
            leftFootRecordingState = null;
            rightFootRecordingState = null;
        }
        
        public AnimatablePath GetLeftFootLockedPath(AnimatableComponent animatable)
        {
            // nameof keeps the path tied to the analyzer's isLocked property, so a rename of that
            // property still resolves here.
            return animatable.GetPathForPropertyInComponent(LeftFootAnalyzer, nameof(BipedGaitFootAnalyzerComponent.isLocked));
        }
        
        public AnimatablePath GetRightFootLockedPath(AnimatableComponent animatable)
        {
            return animatable.GetPathForPropertyInComponent(RightFootAnalyzer, nameof(BipedGaitFootAnalyzerComponent.isLocked));
        }
    }
}
