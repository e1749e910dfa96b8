/*
 * Treats the entities under the component's entity as bones and ties named bones to the slots of a
 * humanoid component, giving each a fixed starting position. SetBones collects the bones, and
 * OnDeserialize calls it after base deserialization. SetHumanoidBoneReferences needs that array
 * filled and the humanoid reference resolved before it runs. In the gizmo pass, each bone's local
 * axes are drawn as short coloured lines, and any capsule collider on a bone draws its own gizmo.
 */
using System;
using System.Linq;
using System.Numerics;
using Entities.Components.Animation;
using Entities.Components.Physics;
using Entities.Components.Reference;
using Entities.Enumerators;
using Entities.Persistence;
using Entities.Pipeline.Passes;
using EntityMathematics.Extensions;
using EntityTypes.Color;
using MessagePack;

namespace Entities.Components
{
    [MessagePackObject()]
    public class MediaPipeSkeletonComponent : DependableEntityComponent, IDeserializerHandler, IGizmoPassHandler
    {
        [IgnoreMember]
        public const string ANIMATABLE_KEY = "MediaPipeSkeletonKey";
        
        /// <summary>
        /// Both references are serialized under string keys. The components they point to are read
        /// through the ignored getters below.
        /// </summary>
        [Key("animatableComponentReference")]
        public ComponentReference<AnimatableComponent> animatableComponentReference { get; private set; } = new ComponentReference<AnimatableComponent>();
        
        [Key("humanoidComponentReference")]
        public ComponentReference<HumanoidComponent> humanoidComponentReference { get; private set; } = new ComponentReference<HumanoidComponent>();

        /// <summary>
        /// Not serialized. SetBones rebuilds it, and it is null until then.
        /// </summary>
        [IgnoreMember] 
        private Entity[] boneEntities;

        
        [IgnoreMember]
        public AnimatableComponent animatableComponent => animatableComponentReference.component;
        
        [IgnoreMember]
        public HumanoidComponent humanoidComponent => humanoidComponentReference.component;
        
        [IgnoreMember] 
        public override string FriendlyName => "MediaPipeSkeleton";

        /// <summary>
        /// Takes a copy of the hierarchy enumeration at call time, so bones added or renamed later
        /// are missed until it runs again.
        /// </summary>
        public void SetBones()
        {
            // every child except the root entity
            boneEntities = new AllEntitiesInHierarchyEnumerable(entity).Where(x => x != entity).ToArray();
        }
        /// <summary>
        /// Rebuilds the unserialized bone array once base deserialization has run.
        /// </summary>
        public void OnDeserialize()
        {
            base.OnDeserialize();
            SetBones();
        }
        
        /// <summary>
        /// Each lookup uses Single, so exactly one bone must carry each name. A missing or
        /// duplicated name throws InvalidOperationException, and the slots and positions assigned
        /// before it stay in place.
        /// </summary>
        public void SetHumanoidBoneReferences()
        {
            humanoidComponent.hip = new EntityReference { entity = boneEntities.Single(x => x.name == "hip") };
            // These are world positions, with the hip starting at the origin. The arms mirror in x
            // (shoulders at 0.159 and -0.159, wrists at 0.622 and -0.622). The left knee, ankle
            // and toe sit nearer the centre line than the right ones; for example, the knees are
            // at x 0.1 and -0.072.
            humanoidComponent.hip.entity.transform.position = new System.Numerics.Vector3(0f, 0f, 0f);
            
            humanoidComponent.rightupperleg = new EntityReference { entity = boneEntities.Single(x => x.name == "right_hip") };
            humanoidComponent.rightupperleg.entity.transform.position = new System.Numerics.Vector3(0.1f, 0f, 0f);
            
            humanoidComponent.rightlowerleg = new EntityReference { entity = boneEntities.Single(x => x.name == "right_knee") };
            humanoidComponent.rightlowerleg.entity.transform.position = new System.Numerics.Vector3(0.1f, -0.371f, -0.01f);
            
            humanoidComponent.rightfoot = new EntityReference { entity = boneEntities.Single(x => x.name == "right_ankle") };
            humanoidComponent.rightfoot.entity.transform.position = new System.Numerics.Vector3(0.1f, -0.75f, 0f);
            
            humanoidComponent.righttoe = new EntityReference { entity = boneEntities.Single(x => x.name == "right_toe") };
            humanoidComponent.righttoe.entity.transform.position = new System.Numerics.Vector3(0.1f, -0.853f, 0.13f);
            
            humanoidComponent.leftupperleg = new EntityReference { entity = boneEntities.Single(x => x.name == "left_hip") };
            humanoidComponent.leftupperleg.entity.transform.position = new System.Numerics.Vector3(-0.1f, 0f, 0f);
            
            humanoidComponent.leftlowerleg = new EntityReference { entity = boneEntities.Single(x => x.name == "left_knee") };
            humanoidComponent.leftlowerleg.entity.transform.position = new System.Numerics.Vector3(-0.072f, -0.371f, -0.01f);
            
            humanoidComponent.leftfoot = new EntityReference { entity = boneEntities.Single(x => x.name == "left_ankle") };
            humanoidComponent.leftfoot.entity.transform.position = new System.Numerics.Vector3(-0.055f, -0.75f, 0f);
            
            humanoidComponent.lefttoe = new EntityReference { entity = boneEntities.Single(x => x.name == "left_toe") };
            humanoidComponent.lefttoe.entity.transform.position = new System.Numerics.Vector3(-0.082f, -0.853f, 0.13f);
            
            humanoidComponent.chest = new EntityReference { entity = boneEntities.Single(x => x.name == "chest") };
            humanoidComponent.chest.entity.transform.position = new System.Numerics.Vector3(0f, 0.453f, 0f);
            
            humanoidComponent.head = new EntityReference { entity = boneEntities.Single(x => x.name == "head") };
            humanoidComponent.head.entity.transform.position = new System.Numerics.Vector3(0f, 0.59f, 0f);
            
            humanoidComponent.rightupperarm = new EntityReference { entity = boneEntities.Single(x => x.name == "right_shoulder") };
            humanoidComponent.rightupperarm.entity.transform.position = new System.Numerics.Vector3(0.159f, 0.445f, 0f);
            
            humanoidComponent.rightlowerarm = new EntityReference { entity = boneEntities.Single(x => x.name == "right_elbow") };
            humanoidComponent.rightlowerarm.entity.transform.position = new System.Numerics.Vector3(0.398f, 0.43f, 0f);
            
            humanoidComponent.righthand = new EntityReference { entity = boneEntities.Single(x => x.name == "right_wrist") };
            humanoidComponent.righthand.entity.transform.position = new System.Numerics.Vector3(0.622f, 0.43f, 0f);
            
            humanoidComponent.leftupperarm = new EntityReference { entity = boneEntities.Single(x => x.name == "left_shoulder") };
            humanoidComponent.leftupperarm.entity.transform.position = new System.Numerics.Vector3(-0.159f, 0.445f, 0f);
            
            humanoidComponent.leftlowerarm = new EntityReference { entity = boneEntities.Single(x => x.name == "left_elbow") };
            humanoidComponent.leftlowerarm.entity.transform.position = new System.Numerics.Vector3(-0.398f, 0.43f, 0f);
            
            humanoidComponent.lefthand = new EntityReference { entity = boneEntities.Single(x => x.name == "left_wrist") };
            humanoidComponent.lefthand.entity.transform.position = new System.Numerics.Vector3(-0.622f, 0.43f, 0f);
            
            // Runs after every other placement and replaces the hip's starting world origin with a
            // local position 0.891 up on y.
            humanoidComponent.hip.entity.transform.localPosition = new System.Numerics.Vector3(0f, 0.891f, 0f);
        }

        /// <summary>
        /// For each bone, draws three lines of length 0.1 from its world position along its rotated
        /// axes: red for x, green for y, blue for z. Every bone reuses the same three line labels.
        /// </summary>
        public void VisualizeAllJointRotations()
        {
            foreach (var eachEntity in boneEntities)
            {
                var transform = eachEntity.transform;

                EntitiesGizmo.DrawLine("RightHipRight", transform.position, transform.position + (transform.rotation.MultiplyWithVector(Vector3.UnitX * 0.1f)), EntityTypes.Color.Color.red);
                EntitiesGizmo.DrawLine("RightHipUp", transform.position, transform.position + (transform.rotation.MultiplyWithVector(Vector3.UnitY * 0.1f)), EntityTypes.Color.Color.green);
                EntitiesGizmo.DrawLine("RightHipForward", transform.position, transform.position + (transform.rotation.MultiplyWithVector(Vector3.UnitZ * 0.1f)), EntityTypes.Color.Color.blue);

                // Bones without a capsule collider skip this step. The collider's gizmo is always
                // drawn as selected, because true is passed.
                var collider = eachEntity.GetComponent<CapsuleColliderComponent>();
                if (collider != null)
                {
                    collider.OnGizmoDraw(true);
                }
            }
        }

        /// <summary>
        /// selected is ignored, so joint axes and colliders are drawn whether or not the component
        /// is selected.
        /// </summary>
        public void OnGizmoDraw(bool selected)
        {
            VisualizeAllJointRotations();
        }
    }    
}
