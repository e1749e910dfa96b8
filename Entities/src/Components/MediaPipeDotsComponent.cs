/*
 * Treats the entity's children as 33 body landmarks, indices 0 to 32, and exposes each landmark's
 * local position through a getter named for a body point. SetLandmarks copies the children into
 * landmarkEntities, and OnDeserialize calls it after base deserialization. Until one of them has
 * run, the array is null, so the getters, ApplyLandMarksPositions and DrawLines throw. Incoming
 * positions are copied onto the children by index, and the gizmo pass draws labelled lines between
 * the world positions of paired landmarks to form a stick figure. Hip position and head rotation
 * are only stored for other code to read, with the hip's z negated.
 */
using Entities.Components.Animation;
using Entities.Components.Reference;
using MessagePack;
using System.Linq;
using System.Numerics;
using Entities.Pipeline.Passes;
using Entities.Persistence;

namespace Entities.Components
{
    [MessagePackObject()]
    public class MediaPipeDotsComponent : DependableEntityComponent, IDeserializerHandler, IGizmoPassHandler
    {
        [IgnoreMember]
        public const string ANIMATABLE_KEY = "MediaPipeDotsKey";
        
        /// <summary>
        /// Resolves through animatableComponentReference, so only that reference is serialized,
        /// never the component it points to.
        /// </summary>
        [IgnoreMember]
        public AnimatableComponent animatableComponent => animatableComponentReference.component;

        /// <summary>
        /// Serialized under a string key and starts as a new, empty reference. The private setter
        /// stops outside code from replacing the reference object.
        /// </summary>
        [Key("animatableComponentReference")]
        public ComponentReference<AnimatableComponent> animatableComponentReference { get; private set; } = new ComponentReference<AnimatableComponent>();


        /// <summary>
        /// Not serialized and never written inside this class. It starts pointing along +Z and
        /// changes only through the public setter.
        /// </summary>
        [IgnoreMember]
        public Vector3 lastLeftKneeDir { get; set; } = Vector3.UnitZ;
        
        /// <summary>
        /// Like lastLeftKneeDir, but for the right side: not serialized, and +Z until set from
        /// outside.
        /// </summary>
        [IgnoreMember]
        public Vector3 lastRightKneeDir { get; set; } = Vector3.UnitZ;
        
        /// <summary>
        /// Starts at unit Z rather than at the origin. ApplyHipPosition overwrites it with the
        /// input, z negated.
        /// </summary>
        [IgnoreMember]
        public Vector3 global_hip { get; set; } = Vector3.UnitZ;
        
        /// <summary>
        /// Stays at identity, meaning no rotation, until ApplyHeadRotation stores a value. Not
        /// serialized.
        /// </summary>
        [IgnoreMember]
        public Quaternion headRotation { get; set; } = Quaternion.Identity;
        
        [IgnoreMember] 
        public override string FriendlyName => "MediaPipeDots";
        
        /// <summary>
        /// Not serialized, and null until SetLandmarks fills it from the children. A child's index
        /// in this array decides which named getter reads it, so reordering the children changes
        /// what every getter returns.
        /// </summary>
        [IgnoreMember]
        public Entity[] landmarkEntities { get; private set; }
        
        /// <summary>
        /// Each getter returns a local position, relative to the landmark's parent, from a fixed
        /// index. With fewer than 33 children, getters past the end throw IndexOutOfRangeException;
        /// for example, 25 children make left_knee (index 25) and every getter after it fail.
        /// </summary>
        [IgnoreMember]
        public Vector3 nose => landmarkEntities[0].transform.localPosition;
        /// <summary>
        /// Indices 1 to 3 are the left eye points from inner to outer, and 4 to 6 are the same
        /// points for the right eye.
        /// </summary>
        [IgnoreMember]
        public Vector3 left_eye_inner => landmarkEntities[1].transform.localPosition;
        [IgnoreMember]
        public Vector3 left_eye => landmarkEntities[2].transform.localPosition;
        [IgnoreMember]
        public Vector3 left_eye_outer => landmarkEntities[3].transform.localPosition;
        [IgnoreMember]
        public Vector3 right_eye_inner => landmarkEntities[4].transform.localPosition;
        [IgnoreMember]
        public Vector3 right_eye => landmarkEntities[5].transform.localPosition;
        [IgnoreMember]
        public Vector3 right_eye_outer => landmarkEntities[6].transform.localPosition;
        /// <summary>
        /// After the eyes, odd indices are left and even indices are right: ears at 7 and 8, mouth
        /// corners at 9 and 10.
        /// </summary>
        [IgnoreMember]
        public Vector3 left_ear => landmarkEntities[7].transform.localPosition;
        [IgnoreMember]
        public Vector3 right_ear => landmarkEntities[8].transform.localPosition;
        [IgnoreMember]
        public Vector3 mouth_left => landmarkEntities[9].transform.localPosition;
        [IgnoreMember]
        public Vector3 mouth_right => landmarkEntities[10].transform.localPosition;
        /// <summary>
        /// The odd-left, even-right pattern continues through the arms and hands, from the
        /// shoulders at 11 and 12 to the thumbs at 21 and 22.
        /// </summary>
        [IgnoreMember]
        public Vector3 left_shoulder => landmarkEntities[11].transform.localPosition;
        [IgnoreMember]
        public Vector3 right_shoulder => landmarkEntities[12].transform.localPosition;
        [IgnoreMember]
        public Vector3 left_elbow => landmarkEntities[13].transform.localPosition;
        [IgnoreMember]
        public Vector3 right_elbow => landmarkEntities[14].transform.localPosition;
        [IgnoreMember]
        public Vector3 left_wrist => landmarkEntities[15].transform.localPosition;
        [IgnoreMember]
        public Vector3 right_wrist => landmarkEntities[16].transform.localPosition;
        [IgnoreMember]
        public Vector3 left_pinky => landmarkEntities[17].transform.localPosition;
        [IgnoreMember]
        public Vector3 right_pinky => landmarkEntities[18].transform.localPosition;
        [IgnoreMember]
        public Vector3 left_index => landmarkEntities[19].transform.localPosition;
        [IgnoreMember]
        public Vector3 right_index => landmarkEntities[20].transform.localPosition;
        [IgnoreMember]
        public Vector3 left_thumb => landmarkEntities[21].transform.localPosition;
        [IgnoreMember]
        public Vector3 right_thumb => landmarkEntities[22].transform.localPosition;
        /// <summary>
        /// Legs and feet complete the set, from the hips at 23 and 24 to the foot index points at
        /// 31 and 32, so the highest index used is 32.
        /// </summary>
        [IgnoreMember]
        public Vector3 left_hip => landmarkEntities[23].transform.localPosition;
        [IgnoreMember]
        public Vector3 right_hip => landmarkEntities[24].transform.localPosition;
        [IgnoreMember]
        public Vector3 left_knee => landmarkEntities[25].transform.localPosition;
        [IgnoreMember]
        public Vector3 right_knee => landmarkEntities[26].transform.localPosition;
        [IgnoreMember]
        public Vector3 left_ankle => landmarkEntities[27].transform.localPosition;
        [IgnoreMember]
        public Vector3 right_ankle => landmarkEntities[28].transform.localPosition;
        [IgnoreMember]
        public Vector3 left_heel => landmarkEntities[29].transform.localPosition;
        [IgnoreMember]
        public Vector3 right_heel => landmarkEntities[30].transform.localPosition;
        [IgnoreMember]
        public Vector3 left_foot_index => landmarkEntities[31].transform.localPosition;
        [IgnoreMember]
        public Vector3 right_foot_index => landmarkEntities[32].transform.localPosition;

        /// <summary>
        /// Takes a copy of entity.children at call time, so children added, removed or reordered
        /// later are not seen until it runs again.
        /// </summary>
        public void SetLandmarks()
        {
            landmarkEntities = entity.children.ToArray();
        }
        
        /// <summary>
        /// Base deserialization runs first, then the unserialized landmark array is rebuilt from
        /// the children.
        /// </summary>
        public void OnDeserialize()
        {
            base.OnDeserialize();
            SetLandmarks();
        }

        /// <summary>
        /// Copies by index, so srcLandmarks must follow the child order and hold at least as many
        /// entries as there are landmarks. With 33 children, a 33-entry array fills every landmark.
        /// A 32-entry array moves the first 32, then throws IndexOutOfRangeException when i reaches
        /// 32. Extra entries are ignored. Values are written as local positions, the same space the
        /// getters read.
        /// </summary>
        public void ApplyLandMarksPositions(Vector3[] srcLandmarks)
        {
            for (var i = 0; i < landmarkEntities.Length; i++)
            {
                landmarkEntities[i].transform.localPosition = srcLandmarks[i];
            }
        }
        
        /// <summary>
        /// Draws in world space (transform.position), unlike the getters, which return local
        /// positions. Each line has a fixed label naming its two endpoints.
        /// </summary>
        public void DrawLines()
        {
            // Three crossbars come first: hip 24 to hip 23, shoulder 11 to shoulder 12, and mouth
            // corner 10 to mouth corner 9.
            EntitiesGizmo.DrawLine(
                "HipToHip",
                landmarkEntities[24].transform.position,
                landmarkEntities[23].transform.position);
            
            EntitiesGizmo.DrawLine(
                "ShoulderToShoulder",
                landmarkEntities[11].transform.position,
                landmarkEntities[12].transform.position);
            
            EntitiesGizmo.DrawLine(
                "MouthToMouth",
                landmarkEntities[10].transform.position,
                landmarkEntities[9].transform.position);
            
            // Right leg: hip 24 to knee 26 to ankle 28, then a foot triangle joining ankle 28,
            // heel 30 and foot index 32.
            EntitiesGizmo.DrawLine(
                "RightHipToRightKnee",
                landmarkEntities[24].transform.position,
                landmarkEntities[26].transform.position);
            
            EntitiesGizmo.DrawLine(
                "RightKneeToRightAnkle",
                landmarkEntities[26].transform.position,
                landmarkEntities[28].transform.position);
            
            EntitiesGizmo.DrawLine(
                "RightAnkleToRightToe",
                landmarkEntities[28].transform.position,
                landmarkEntities[32].transform.position);
            
            EntitiesGizmo.DrawLine(
                "RightAnkleToRightHeel",
                landmarkEntities[28].transform.position,
                landmarkEntities[30].transform.position);
            
            EntitiesGizmo.DrawLine(
                "RightHeelToRightToe",
                landmarkEntities[30].transform.position,
                landmarkEntities[32].transform.position);
            
            // Right side of the torso and arm: hip 24 to shoulder 12, elbow 14 and wrist 16. The
            // wrist fans out to thumb 22, pinky 18 and index 20, and pinky and index are joined to
            // each other.
            EntitiesGizmo.DrawLine(
                "RightHipToRightShoulder",
                landmarkEntities[24].transform.position,
                landmarkEntities[12].transform.position);
            
            EntitiesGizmo.DrawLine(
                "RightShoulderToRightElbow",
                landmarkEntities[12].transform.position,
                landmarkEntities[14].transform.position);
            
            EntitiesGizmo.DrawLine(
                "RightElbowToRightWrist",
                landmarkEntities[14].transform.position,
                landmarkEntities[16].transform.position);
            
            EntitiesGizmo.DrawLine(
                "RightWristToRightThumb",
                landmarkEntities[16].transform.position,
                landmarkEntities[22].transform.position);
            
            EntitiesGizmo.DrawLine(
                "RightWristToRightPinky",
                landmarkEntities[16].transform.position,
                landmarkEntities[18].transform.position);
            
            EntitiesGizmo.DrawLine(
                "RightWristToRightIndex",
                landmarkEntities[16].transform.position,
                landmarkEntities[20].transform.position);
            
            EntitiesGizmo.DrawLine(
                "RightPinkyToRightIndex",
                landmarkEntities[18].transform.position,
                landmarkEntities[20].transform.position);
            
            // Right side of the face: nose 0 through eye points 4, 5 and 6, ending at ear 8.
            EntitiesGizmo.DrawLine(
                "NoseToRightEyeInner",
                landmarkEntities[0].transform.position,
                landmarkEntities[4].transform.position);
            
            EntitiesGizmo.DrawLine(
                "RightEyeInnerToRightEye",
                landmarkEntities[4].transform.position,
                landmarkEntities[5].transform.position);
            
            EntitiesGizmo.DrawLine(
                "RightEyeToRightEyeOuter",
                landmarkEntities[5].transform.position,
                landmarkEntities[6].transform.position);
            
            EntitiesGizmo.DrawLine(
                "RightEyeOuterToRightEar",
                landmarkEntities[6].transform.position,
                landmarkEntities[8].transform.position);
            
            // The left side repeats each right-side pair using the odd indices: hip 23, knee 25,
            // ankle 27, heel 29, foot index 31, shoulder 11, elbow 13, wrist 15, pinky 17, index
            // 19 and thumb 21.
            EntitiesGizmo.DrawLine(
                "LeftHipToLeftKnee",
                landmarkEntities[23].transform.position,
                landmarkEntities[25].transform.position);
            
            EntitiesGizmo.DrawLine(
                "LeftKneeToLeftAnkle",
                landmarkEntities[25].transform.position,
                landmarkEntities[27].transform.position);
            
            EntitiesGizmo.DrawLine(
                "LeftAnkleToLeftToe",
                landmarkEntities[27].transform.position,
                landmarkEntities[31].transform.position);
            
            EntitiesGizmo.DrawLine(
                "LeftAnkleToLeftHeel",
                landmarkEntities[27].transform.position,
                landmarkEntities[29].transform.position);
            
            EntitiesGizmo.DrawLine(
                "LeftHeelToLeftToe",
                landmarkEntities[29].transform.position,
                landmarkEntities[31].transform.position);
            
            EntitiesGizmo.DrawLine(
                "LeftHipToLeftShoulder",
                landmarkEntities[23].transform.position,
                landmarkEntities[11].transform.position);
            
            EntitiesGizmo.DrawLine(
                "LeftShoulderToLeftElbow",
                landmarkEntities[11].transform.position,
                landmarkEntities[13].transform.position);
            
            EntitiesGizmo.DrawLine(
                "LeftElbowToLeftWrist",
                landmarkEntities[13].transform.position,
                landmarkEntities[15].transform.position);
            
            EntitiesGizmo.DrawLine(
                "LeftWristToLeftThumb",
                landmarkEntities[15].transform.position,
                landmarkEntities[21].transform.position);
            
            EntitiesGizmo.DrawLine(
                "LeftWristToLeftPinky",
                landmarkEntities[15].transform.position,
                landmarkEntities[17].transform.position);
            
            EntitiesGizmo.DrawLine(
                "LeftWristToLeftIndex",
                landmarkEntities[15].transform.position,
                landmarkEntities[19].transform.position);
            
            EntitiesGizmo.DrawLine(
                "LeftPinkyToLeftIndex",
                landmarkEntities[17].transform.position,
                landmarkEntities[19].transform.position);
            
            // The left side of the face mirrors the right: nose 0 through eye points 1, 2 and 3,
            // ending at ear 7.
            EntitiesGizmo.DrawLine(
                "NoseToLeftEyeInner",
                landmarkEntities[0].transform.position,
                landmarkEntities[1].transform.position);
            
            EntitiesGizmo.DrawLine(
                "LeftEyeInnerToLeftEye",
                landmarkEntities[1].transform.position,
                landmarkEntities[2].transform.position);
            
            EntitiesGizmo.DrawLine(
                "LeftEyeToLeftEyeOuter",
                landmarkEntities[2].transform.position,
                landmarkEntities[3].transform.position);
            
            EntitiesGizmo.DrawLine(
                "LeftEyeOuterToLeftEar",
                landmarkEntities[3].transform.position,
                landmarkEntities[7].transform.position);
        }

        /// <summary>
        /// Only z changes sign, so an input of (0.1, 0.9, 0.5) is stored as (0.1, 0.9, -0.5). No
        /// landmark entity is moved.
        /// </summary>
        public void ApplyHipPosition(Vector3 newHipPosition)
        {
            // flip z axis
            global_hip = new Vector3(newHipPosition.X, newHipPosition.Y, -newHipPosition.Z);
        }

        /// <summary>
        /// Stored exactly as given. Unlike the hip position, no axis is flipped, and no landmark is
        /// rotated.
        /// </summary>
        public void ApplyHeadRotation(Quaternion headRotation)
        {
            this.headRotation = headRotation;
        }

        /// <summary>
        /// selected is ignored, so the stick figure is drawn the same way whether or not the
        /// component is selected.
        /// </summary>
        public void OnGizmoDraw(bool selected)
        {
            DrawLines();
        }
    }    
}
