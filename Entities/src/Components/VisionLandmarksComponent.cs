/*
 * Holds a pose as child entities, one per body landmark, and reads each landmark's local position
 * by a fixed index into those children. SetLandmarks, also run after deserialization, captures the
 * children in their current order. ApplyLandMarksPositions writes a whole frame of positions onto
 * them, and the gizmo pass draws them as a stick figure of connected segments in world space. Hip
 * position and head rotation are kept as separate values that are not serialized; only the
 * animatable component reference is persisted.
 */
using Entities;
using MessagePack;
using System.Linq;
using System.Numerics;
using Entities.Components.Reference;
using Entities.Persistence;
using Entities.Pipeline.Passes;
using Entities.Components.Animation;
using Entities;
using EntityMathematics;

namespace Entities.Components
{
    /// <summary>
    /// The accessors, ApplyLandMarksPositions and DrawLines all read landmarkEntities, so calling
    /// any of them before SetLandmarks has run throws because the array is still null.
    /// </summary>
    [MessagePackObject]
    public class VisionLandmarksComponent : DependableEntityComponent, IDeserializerHandler, IGizmoPassHandler
    {
        [IgnoreMember]
        public const string ANIMATABLE_KEY = "VisionLandmarksKey";

        /// <summary>
        /// The initializer gives a newly constructed component a reference object, though it points
        /// at nothing until a component is assigned.
        /// </summary>
        [Key("animatableComponentReference")]
        public ComponentReference<AnimatableComponent> animatableComponentReference { get; private set; } = new ComponentReference<AnimatableComponent>();

        /// <summary>
        /// Goes through the reference, so it resolves the component from the world by stored id
        /// when none is cached, and yields null when none is set.
        /// </summary>
        [IgnoreMember] public AnimatableComponent animatableComponent => animatableComponentReference.component;

        /// <summary>
        /// These four values are not serialized, so a loaded component starts from these defaults:
        /// UnitZ directions and the identity rotation.
        /// </summary>
        [IgnoreMember] public Vector3 lastLeftKneeDir { get; set; } = Vector3.UnitZ;
        [IgnoreMember] public Vector3 lastRightKneeDir { get; set; } = Vector3.UnitZ;
        /// <summary>
        /// ApplyHipPosition stores into this value with its Z mirrored.
        /// </summary>
        [IgnoreMember] public Vector3 global_hip{ get; set; } = Vector3.UnitZ;
        [IgnoreMember] public Quaternion headRotation { get; set; } = Quaternion.Identity;


        [IgnoreMember] public override string FriendlyName => "VisionLandmarks";

        /// <summary>
        /// Not serialized; SetLandmarks rebuilds it from the entity's children. Index i maps to the
        /// i-th child, so each named accessor is meaningful only when the children are ordered to
        /// match.
        /// </summary>
        [IgnoreMember] public Entity[] landmarkEntities { get; private set; }



        /// <summary>
        /// These accessors return localPosition, relative to the landmark's parent, while DrawLines
        /// uses world positions. By name, indices 0 to 10 are face points, 11 to 22 are shoulders,
        /// arms and hands, and 23 to 32 are hips, legs and feet.
        /// </summary>
        [IgnoreMember] public Vector3 nose => landmarkEntities[0].transform.localPosition;
        [IgnoreMember] public Vector3 left_eye_inner => landmarkEntities[1].transform.localPosition;
        [IgnoreMember] public Vector3 left_eye => landmarkEntities[2].transform.localPosition;
        [IgnoreMember] public Vector3 left_eye_outer => landmarkEntities[3].transform.localPosition;
        [IgnoreMember] public Vector3 right_eye_inner => landmarkEntities[4].transform.localPosition;
        [IgnoreMember] public Vector3 right_eye => landmarkEntities[5].transform.localPosition;
        [IgnoreMember] public Vector3 right_eye_outer => landmarkEntities[6].transform.localPosition;
        [IgnoreMember] public Vector3 left_ear => landmarkEntities[7].transform.localPosition;
        [IgnoreMember] public Vector3 right_ear => landmarkEntities[8].transform.localPosition;
        [IgnoreMember] public Vector3 mouth_left => landmarkEntities[9].transform.localPosition;
        [IgnoreMember] public Vector3 mouth_right => landmarkEntities[10].transform.localPosition;
        /// <summary>
        /// From index 11 upward, odd indices are left-side points and even ones are right-side, so
        /// each left landmark is followed by its right counterpart.
        /// </summary>
        [IgnoreMember] public Vector3 left_shoulder => landmarkEntities[11].transform.localPosition;
        [IgnoreMember] public Vector3 right_shoulder => landmarkEntities[12].transform.localPosition;
        [IgnoreMember] public Vector3 left_elbow => landmarkEntities[13].transform.localPosition;
        [IgnoreMember] public Vector3 right_elbow => landmarkEntities[14].transform.localPosition;
        [IgnoreMember] public Vector3 left_wrist => landmarkEntities[15].transform.localPosition;
        [IgnoreMember] public Vector3 right_wrist => landmarkEntities[16].transform.localPosition;
        [IgnoreMember] public Vector3 left_pinky => landmarkEntities[17].transform.localPosition;
        [IgnoreMember] public Vector3 right_pinky => landmarkEntities[18].transform.localPosition;
        [IgnoreMember] public Vector3 left_index => landmarkEntities[19].transform.localPosition;
        [IgnoreMember] public Vector3 right_index => landmarkEntities[20].transform.localPosition;
        [IgnoreMember] public Vector3 left_thumb => landmarkEntities[21].transform.localPosition;
        [IgnoreMember] public Vector3 right_thumb => landmarkEntities[22].transform.localPosition;
        [IgnoreMember] public Vector3 left_hip => landmarkEntities[23].transform.localPosition;
        [IgnoreMember] public Vector3 right_hip => landmarkEntities[24].transform.localPosition;
        [IgnoreMember] public Vector3 left_knee => landmarkEntities[25].transform.localPosition;
        [IgnoreMember] public Vector3 right_knee => landmarkEntities[26].transform.localPosition;
        [IgnoreMember] public Vector3 left_ankle => landmarkEntities[27].transform.localPosition;
        [IgnoreMember] public Vector3 right_ankle => landmarkEntities[28].transform.localPosition;
        [IgnoreMember] public Vector3 left_heel => landmarkEntities[29].transform.localPosition;
        [IgnoreMember] public Vector3 right_heel => landmarkEntities[30].transform.localPosition;
        [IgnoreMember] public Vector3 left_foot_index => landmarkEntities[31].transform.localPosition;
        /// <summary>
        /// The highest index is 32, so these accessors need at least 33 children.
        /// </summary>
        [IgnoreMember] public Vector3 right_foot_index => landmarkEntities[32].transform.localPosition;

        /// <summary>
        /// ToArray takes a snapshot, so children added or removed later are not seen until this
        /// runs again.
        /// </summary>
        public void SetLandmarks()
        {
            landmarkEntities = entity.children.ToArray();
        }

        /// <summary>
        /// Base handling runs first, then the landmark array is rebuilt, because the array is not
        /// part of the serialized data.
        /// </summary>
        public void OnDeserialize()
        {
            base.OnDeserialize();
            SetLandmarks();
        }

        /// <summary>
        /// Copies by index, so srcLandmarks[i] lands on landmark i. The loop length comes from
        /// landmarkEntities, so a shorter source array throws IndexOutOfRangeException and extra
        /// source entries are ignored. Example: with 33 children and 40 sources, only entries 0 to
        /// 32 are written.
        /// </summary>
        public void ApplyLandMarksPositions(Vector3[] srcLandmarks)
        {
            for (int i = 0; i < landmarkEntities.Length; i++)
            {
                // Positions are written as local positions, matching what the named accessors read
                // back.
                landmarkEntities[i].transform.localPosition = srcLandmarks[i];
            }
        }

        /// <summary>
        /// Draws each segment between the world positions of two landmarks under a fixed label. The
        /// midline hip, shoulder and mouth segments come first, then each side's leg, torso, arm,
        /// hand and eye-to-ear chain. The right side uses even indices and the left side odd ones,
        /// with the nose at index 0 starting both eye chains. Every index from 0 to 32 is read, so
        /// all 33 landmarks must exist.
        /// </summary>
        public void DrawLines()
        {
            // HipToHip
            EntitiesGizmo.DrawLine("HipToHip", landmarkEntities[24].transform.position, landmarkEntities[23].transform.position);
       
            // ShoulderToShoulder
            EntitiesGizmo.DrawLine("ShoulderToShoulder", landmarkEntities[11].transform.position, landmarkEntities[12].transform.position);

            // MouthToMouth
            EntitiesGizmo.DrawLine("MouthToMouth", landmarkEntities[10].transform.position, landmarkEntities[9].transform.position);
            
            // RightHipToRightKnee
            EntitiesGizmo.DrawLine("RightHipToRightKnee", landmarkEntities[24].transform.position, landmarkEntities[26].transform.position);
            
            // RightKneeToRightAnkle
            EntitiesGizmo.DrawLine("RightKneeToRightAnkle", landmarkEntities[26].transform.position, landmarkEntities[28].transform.position);
            
            //RightAnkleToRightToe
            EntitiesGizmo.DrawLine("RightAnkleToRightToe", landmarkEntities[28].transform.position, landmarkEntities[32].transform.position);
            
            //RightAnkleToRightHeel
            EntitiesGizmo.DrawLine("RightAnkleToRightHeel", landmarkEntities[28].transform.position, landmarkEntities[30].transform.position);

            //RightHeelToRightToe
            EntitiesGizmo.DrawLine("RightHeelToRightToe", landmarkEntities[30].transform.position, landmarkEntities[32].transform.position);

            //RightHipToRightShoulder
            EntitiesGizmo.DrawLine("RightHipToRightShoulder", landmarkEntities[24].transform.position, landmarkEntities[12].transform.position);
            
            //RightShoulderToRightElbow
            EntitiesGizmo.DrawLine("RightShoulderToRightElbow", landmarkEntities[12].transform.position, landmarkEntities[14].transform.position);

            // RightElbowToRightWrist
            EntitiesGizmo.DrawLine("RightElbowToRightWrist", landmarkEntities[14].transform.position, landmarkEntities[16].transform.position);

            // RightWristToRightThumb
            EntitiesGizmo.DrawLine("RightWristToRightThumb", landmarkEntities[16].transform.position, landmarkEntities[22].transform.position);

            // RightWristToRightPinky
            EntitiesGizmo.DrawLine("RightWristToRightPinky", landmarkEntities[16].transform.position, landmarkEntities[18].transform.position);

            // RightWristToRightIndex
            EntitiesGizmo.DrawLine("RightWristToRightIndex", landmarkEntities[16].transform.position, landmarkEntities[20].transform.position);

            // RightPinkyToRightIndex
            EntitiesGizmo.DrawLine("RightPinkyToRightIndex", landmarkEntities[18].transform.position, landmarkEntities[20].transform.position);

            // NoseToRightEyeInner
            EntitiesGizmo.DrawLine("NoseToRightEyeInner", landmarkEntities[0].transform.position, landmarkEntities[4].transform.position);

            // RightEyeInnerToRightEye
            EntitiesGizmo.DrawLine("RightEyeInnerToRightEye", landmarkEntities[4].transform.position, landmarkEntities[5].transform.position);

            // RightEyeToRightEyeOuter
            EntitiesGizmo.DrawLine("RightEyeToRightEyeOuter", landmarkEntities[5].transform.position, landmarkEntities[6].transform.position);

            // RightEyeOuterToRightEar
            EntitiesGizmo.DrawLine("RightEyeOuterToRightEar", landmarkEntities[6].transform.position, landmarkEntities[8].transform.position);

            // LeftHipToLeftKnee
            EntitiesGizmo.DrawLine("LeftHipToLeftKnee", landmarkEntities[23].transform.position, landmarkEntities[25].transform.position);

            // LeftKneeToLeftAnkle
            EntitiesGizmo.DrawLine("LeftKneeToLeftAnkle", landmarkEntities[25].transform.position, landmarkEntities[27].transform.position);

            // LeftAnkleToLeftToe
            EntitiesGizmo.DrawLine("LeftAnkleToLeftToe", landmarkEntities[27].transform.position, landmarkEntities[31].transform.position);

            // LeftAnkleToLeftHeel
            EntitiesGizmo.DrawLine("LeftAnkleToLeftHeel", landmarkEntities[27].transform.position, landmarkEntities[29].transform.position);

            // LeftHeelToLeftToe
            EntitiesGizmo.DrawLine("LeftHeelToLeftToe", landmarkEntities[29].transform.position, landmarkEntities[31].transform.position);

            // LeftHipToLeftShoulder
            EntitiesGizmo.DrawLine("LeftHipToLeftShoulder", landmarkEntities[23].transform.position, landmarkEntities[11].transform.position);

            // LeftShoulderToLeftElbow
            EntitiesGizmo.DrawLine("LeftShoulderToLeftElbow", landmarkEntities[11].transform.position, landmarkEntities[13].transform.position);

            // LeftElbowToLeftWrist
            EntitiesGizmo.DrawLine("LeftElbowToLeftWrist", landmarkEntities[13].transform.position, landmarkEntities[15].transform.position);

            // LeftWristToLeftThumb
            EntitiesGizmo.DrawLine("LeftWristToLeftThumb", landmarkEntities[15].transform.position, landmarkEntities[21].transform.position);

            // LeftWristToLeftPinky
            EntitiesGizmo.DrawLine("LeftWristToLeftPinky", landmarkEntities[15].transform.position, landmarkEntities[17].transform.position);

            // LeftWristToLeftIndex
            EntitiesGizmo.DrawLine("LeftWristToLeftIndex", landmarkEntities[15].transform.position, landmarkEntities[19].transform.position);

            // LeftPinkyToLeftIndex
            EntitiesGizmo.DrawLine("LeftPinkyToLeftIndex", landmarkEntities[17].transform.position, landmarkEntities[19].transform.position);

            // NoseToLeftEyeInner
            EntitiesGizmo.DrawLine("NoseToLeftEyeInner", landmarkEntities[0].transform.position, landmarkEntities[1].transform.position);
            
            // LeftEyeInnerToLeftEye
            EntitiesGizmo.DrawLine("LeftEyeInnerToLeftEye", landmarkEntities[1].transform.position, landmarkEntities[2].transform.position);
            
            // LeftEyeToLeftEyeOuter
            EntitiesGizmo.DrawLine("LeftEyeToLeftEyeOuter", landmarkEntities[2].transform.position, landmarkEntities[3].transform.position);
            
            // LeftEyeOuterToLeftEar
            EntitiesGizmo.DrawLine("LeftEyeOuterToLeftEar", landmarkEntities[3].transform.position, landmarkEntities[7].transform.position);
        }

        /// <summary>
        /// Only Z is negated: an input of (0.1, 0.9, 2.0) is stored as (0.1, 0.9, -2.0), with X and
        /// Y passed through unchanged.
        /// </summary>
        public void ApplyHipPosition(Vector3 newHipPosition)
        {
            global_hip = new System.Numerics.Vector3(newHipPosition.X, newHipPosition.Y, -newHipPosition.Z);
        }

        /// <summary>
        /// Stores the rotation as given, without conversion or normalization.
        /// </summary>
        public void ApplyHeadRotation(Quaternion headRotation)
        {
            this.headRotation = headRotation;
        }

        /// <summary>
        /// Draws the stick figure whether or not the entity is selected, since the flag is not
        /// consulted.
        /// </summary>
        public void OnGizmoDraw(bool selected)
        {
            DrawLines();
        }
    }
}
