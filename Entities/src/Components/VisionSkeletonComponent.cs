/*
 * Gathers every entity below this one as a bone list, binds named bones into the humanoid
 * component's slots in a fixed rest layout, and draws each bone's orientation axes as gizmos. The
 * bone list is not serialized; OnDeserialize and SetBones rebuild it from the hierarchy.
 * SetHumanoidBoneReferences needs that list filled and a humanoid reference that resolves. Only
 * the animatable and humanoid references are persisted, each by component id.
 */
using Entities;
using MessagePack;
using System;
using System.Linq;
using System.Numerics;
using Entities.Components.Reference;
using System.Runtime.CompilerServices;
using Entities.Enumerators;
using EntityMathematics.Extensions;
using Entities.Persistence;
using Entities.Animation;
using Entities.Pipeline.Passes;
using Entities.Components.Physics;
using Newtonsoft.Json;
using Entities.Components.Animation;
using Entities.Reflection;
using EntityMathematics;
using Entities.Components.Reference;
using Entities.Pipeline.Passes;
using Entities.Components;
using EntityTypes;

namespace Entities.Components
{
    [MessagePackObject]
    public class VisionSkeletonComponent : DependableEntityComponent, IDeserializerHandler, IGizmoPassHandler
    {
        [IgnoreMember]
        public const string ANIMATABLE_KEY = "VisionSkeletonKey";
        #region Serialized data
        /// <summary>
        /// Serialized by key. Each reference starts empty from its initializer and later resolves
        /// its component from the world by stored id.
        /// </summary>
        [Key("animatableComponentReference")]
        public ComponentReference<AnimatableComponent> animatableComponentReference { get; private set; } = new ComponentReference<AnimatableComponent>();

        [Key("humanoidComponentReference")]
        public ComponentReference<HumanoidComponent> humanoidComponentReference { get; private set; } = new ComponentReference<HumanoidComponent>();

        #endregion



        #region API
        [IgnoreMember] public AnimatableComponent animatableComponent => animatableComponentReference.component;

        /// <summary>
        /// Null when the humanoid reference points at nothing, in which case
        /// SetHumanoidBoneReferences throws on its first assignment.
        /// </summary>
        [IgnoreMember] public HumanoidComponent humanoidComponent => humanoidComponentReference.component;

        [IgnoreMember] public override string FriendlyName => "VisionSkeleton";

        #endregion

        /// <summary>
        /// Holds the hierarchy's entities in enumeration order, without the component's own entity.
        /// It stays null until SetBones runs.
        /// </summary>
        [IgnoreMember]
        private Entity[] boneEntities;
        public void SetBones()
        {
            boneEntities = new AllEntitiesInHierarchyEnumerable(entity).Where(x => x != entity).ToArray();
        }

        public void OnDeserialize()
        {
            // Base handling runs first, then the bone list is rebuilt, because it is not part of
            // the serialized data.
            base.OnDeserialize();

            SetBones();
        }

        /// <summary>
        /// Each bone is found by exact name with Single, which throws if no bone or more than one
        /// bone carries that name. The hierarchy therefore needs exactly one entity for each listed
        /// name.
        /// </summary>
        public void SetHumanoidBoneReferences()
        {
            humanoidComponent.hip = new EntityReference {entity = boneEntities.Single(x => x.name == "hip")};
            // These positions are set in world space. Right-side bones use positive X and
            // left-side bones negative X, with the hip at the origin, ankles at Y -0.75, and toes
            // at Y -0.853 and Z 0.13.
            humanoidComponent.hip.entity.transform.position = new System.Numerics.Vector3(0.0f, 0.0f, 0.0f);
            humanoidComponent.rightupperleg = new EntityReference {entity = boneEntities.Single(x => x.name == "right_hip")};
            humanoidComponent.rightupperleg.entity.transform.position = new System.Numerics.Vector3(0.1f, 0.0f, 0.0f);
            humanoidComponent.rightlowerleg = new EntityReference {entity = boneEntities.Single(x => x.name == "right_knee")};
            humanoidComponent.rightlowerleg.entity.transform.position = new System.Numerics.Vector3(0.1f, -0.371f, -0.01f);
            humanoidComponent.rightfoot = new EntityReference {entity = boneEntities.Single(x => x.name == "right_ankle")};
            humanoidComponent.rightfoot.entity.transform.position = new System.Numerics.Vector3(0.1f, -0.75f, 0.0f);
            humanoidComponent.righttoe = new EntityReference {entity = boneEntities.Single(x => x.name == "right_toe")};
            humanoidComponent.righttoe.entity.transform.position = new System.Numerics.Vector3(0.1f, -0.853f, 0.13f);
            humanoidComponent.leftupperleg = new EntityReference {entity = boneEntities.Single(x => x.name == "left_hip")};
            humanoidComponent.leftupperleg.entity.transform.position = new System.Numerics.Vector3(-0.1f, 0.0f, 0.0f);
            humanoidComponent.leftlowerleg = new EntityReference {entity = boneEntities.Single(x => x.name == "left_knee")};
            humanoidComponent.leftlowerleg.entity.transform.position = new System.Numerics.Vector3(-0.072f, -0.371f, -0.01f);
            humanoidComponent.leftfoot = new EntityReference {entity = boneEntities.Single(x => x.name == "left_ankle")};
            humanoidComponent.leftfoot.entity.transform.position = new System.Numerics.Vector3(-0.055f, -0.75f, 0.0f);
            humanoidComponent.lefttoe = new EntityReference {entity = boneEntities.Single(x => x.name == "left_toe")};
            humanoidComponent.lefttoe.entity.transform.position = new System.Numerics.Vector3(-0.082f, -0.853f, 0.13f);
            // Chest, neck and head lie on the vertical axis at Y 0.453, 0.5 and 0.59.
            humanoidComponent.chest = new EntityReference {entity = boneEntities.Single(x => x.name == "chest")};
            humanoidComponent.chest.entity.transform.position = new System.Numerics.Vector3(0.0f, 0.453f, 0.0f);
            humanoidComponent.neck = new EntityReference {entity = boneEntities.Single(x => x.name == "neck")};
            humanoidComponent.neck.entity.transform.position = new System.Numerics.Vector3(0.0f, 0.5f, 0.0f);
            humanoidComponent.head = new EntityReference {entity = boneEntities.Single(x => x.name == "head")};
            humanoidComponent.head.entity.transform.position = new System.Numerics.Vector3(0.0f, 0.59f, 0.0f);
            humanoidComponent.rightshoulder = new EntityReference {entity = boneEntities.Single(x => x.name == "right_clavicle")};
            humanoidComponent.rightshoulder.entity.transform.position = new System.Numerics.Vector3(0.145f, 0.445f, 0.0f);
            // The bone named right_shoulder fills the upper-arm slot, while right_clavicle fills
            // the shoulder slot. The left side follows the same pattern, as right_hip does for the
            // upper leg.
            humanoidComponent.rightupperarm = new EntityReference {entity = boneEntities.Single(x => x.name == "right_shoulder")};
            humanoidComponent.rightupperarm.entity.transform.position = new System.Numerics.Vector3(0.159f, 0.445f, 0.0f);
            humanoidComponent.rightlowerarm = new EntityReference {entity = boneEntities.Single(x => x.name == "right_elbow")};
            humanoidComponent.rightlowerarm.entity.transform.position = new System.Numerics.Vector3(0.398f, 0.43f, 0.0f);
            humanoidComponent.righthand = new EntityReference {entity = boneEntities.Single(x => x.name == "right_wrist")};
            humanoidComponent.righthand.entity.transform.position = new System.Numerics.Vector3(0.622f, 0.43f, 0.0f);
            humanoidComponent.leftshoulder = new EntityReference {entity = boneEntities.Single(x => x.name == "left_clavicle")};
            humanoidComponent.leftshoulder.entity.transform.position = new System.Numerics.Vector3(-0.145f, 0.445f, 0.0f);
            humanoidComponent.leftupperarm = new EntityReference {entity = boneEntities.Single(x => x.name == "left_shoulder")};
            humanoidComponent.leftupperarm.entity.transform.position = new System.Numerics.Vector3(-0.159f, 0.445f, 0.0f);
            humanoidComponent.leftlowerarm = new EntityReference {entity = boneEntities.Single(x => x.name == "left_elbow")};
            humanoidComponent.leftlowerarm.entity.transform.position = new System.Numerics.Vector3(-0.398f, 0.43f, 0.0f);
            humanoidComponent.lefthand = new EntityReference {entity = boneEntities.Single(x => x.name == "left_wrist")};
            humanoidComponent.lefthand.entity.transform.position = new System.Numerics.Vector3(-0.622f, 0.43f, 0.0f);
            // Applied last, after every world position above, and as a local position. The hip
            // therefore ends at (0, 0.891, 0) relative to its parent rather than at the world
            // origin set on the first hip line.
            humanoidComponent.hip.entity.transform.localPosition = new System.Numerics.Vector3(0.0f, 0.891f, 0.0f);
        }
        
        /// <summary>
        /// For each bone, draws three lines of length 0.1 from its world position along its rotated
        /// axes: red for X, green for Y, blue for Z. Example: a bone at (0, 1, 0) with identity
        /// rotation gets a red line to (0.1, 1, 0).
        /// </summary>
        public void VisualizeAllJointRotations()
        {
            foreach (var child in boneEntities)
            {
                var transform = child.transform;
                EntitiesGizmo.DrawLine("Right" , transform.position, transform.position + transform.rotation.MultiplyWithVector(System.Numerics.Vector3.UnitX * 0.1f), EntityTypes.Color.Color.red);
                EntitiesGizmo.DrawLine("Up" , transform.position, transform.position + transform.rotation.MultiplyWithVector(System.Numerics.Vector3.UnitY * 0.1f), EntityTypes.Color.Color.green);
                EntitiesGizmo.DrawLine("Forward", transform.position, transform.position + transform.rotation.MultiplyWithVector(System.Numerics.Vector3.UnitZ * 0.1f), EntityTypes.Color.Color.blue);

                // Bones carrying a CapsuleColliderComponent also get that collider's gizmo drawn,
                // always with true passed for selected.
                var collider = child.GetComponent<CapsuleColliderComponent>();
                if (collider != null)
                {
                    collider.OnGizmoDraw(true);
                } 
            }
        }

        /// <summary>
        /// Draws the axes regardless of the selected flag, which is not read here.
        /// </summary>
        public void OnGizmoDraw(bool selected)
        {
            VisualizeAllJointRotations();
        }
    }
}
