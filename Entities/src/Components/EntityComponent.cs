/*
 * Base class for all serializable components. The Union attributes give each listed subtype a
 * fixed integer tag that MessagePack writes, so a stored component reads back as its concrete
 * class through this abstract type. Each instance gets a fresh guid at construction and is bound
 * to its entity by InitEntity. ChangeId can later replace the guid and passes the old and new ids
 * to every reference handler the world indexes. TryGetValueForProperty reads a property's value
 * through the animatable component found under the entity's root.
 */
using System;
using Entities.Animation.AnimatablePaths;
using Entities.Persistence;
using Entities.Components.Animation;
using Entities.Components.Animation.IK;
using Entities.Components.LiveInput;
using Entities.Components.Reference;
using MessagePack;

namespace Entities.Components
{
	/// <summary>
	/// <para>Serializable container to which custom logic and data can be attached to an <see cref="Entity"/>.</para>
	/// <para>This Component operates on a single <see cref="Entity"/> at a time.</para>
	/// </summary>
	[MessagePackObject]
	[Union(0, typeof(TransformComponent))]
	[Union(3, typeof(GroundReactionForceComponent))]
	[Union(4, typeof(HumanoidComponent))]
	[Union(5, typeof(PhysicsComponent))]
	[Union(6, typeof(MeshComponent))]
	[Union(7, typeof(CameraComponent))]
	[Union(8, typeof(LightComponent))]
	[Union(11, typeof(NewtonMeshComponent))]
	[Union(12, typeof(BrunoMeshComponent))]
	[Union(13, typeof(SyvotixMeshComponent))]
	[Union(14, typeof(NewtonHeadMeshComponent))]
	[Union(15, typeof(NewtonLeftHandMeshComponent))]
	[Union(16, typeof(NewtonRightHandMeshComponent))]
	[Union(17, typeof(NewtonHeadFacelessMeshComponent))]
	[Union(18, typeof(NewtonHeadlessMeshComponent))]
	[Union(20, typeof(Entities.Components.Mesh.SticktonBodyMeshComponent))]
	[Union(21, typeof(Entities.Components.Mesh.SticktonHeadMeshComponent))]
	[Union(22, typeof(Entities.Components.Mesh.SticktonHeadFaceMeshComponent))]
	[Union(23, typeof(Entities.Components.Mesh.SticktonBaseMeshComponent))]
	[Union(24, typeof(Entities.Components.Mesh.MannequinHeadMeshComponent))]
	[Union(25, typeof(Entities.Components.Mesh.MannequinHeadFaceMeshComponent))]
	[Union(26, typeof(ImportedCharacterComponent))]
	[Union(27, typeof(Entities.Components.Mesh.MannequinBodyMeshComponent))]
	[Union(28, typeof(Entities.Components.Mesh.MannyHeadMeshComponent))]
	[Union(29, typeof(Entities.Components.Mesh.MannyHeadFaceMeshComponent))]
	[Union(30, typeof(Entities.Components.Mesh.MannyBodyMeshComponent))]
	[Union(40, typeof(CrossCoordinateSystemComponent))]
	[Union(74, typeof(Entities.Components.Constraints.RotationConstraintListComponent))]
	[Union(75, typeof(Entities.Components.Constraints.BendChainConstrainComponent))]
	[Union(110, typeof(SmartsuitProComponent))]
	[Union(111, typeof(SmartglovesComponent))]
	[Union(112, typeof(FaceCaptureComponent))]
	[Union(113, typeof(GenericLiveInputComponent))]
	[Union(120, typeof(MCUSensorComponent))]
	[Union(121, typeof(Entities.Components.Constraints.MCUFeedbackComponent))]
	[Union(130, typeof(NewtonComponent))]
	[Union(133, typeof(Entities.Components.Physics.BodyCenterOfMassComponent))]
	[Union(134, typeof(Entities.Components.Physics.CenterOfMassComponent))]
	[Union(140, typeof(Entities.Components.Locomotion.BipedGaitContainerComponent))]
	[Union(150, typeof(Entities.Components.Locomotion.BipedGaitFootAnalyzerComponent))]
	[Union(161, typeof(Entities.Components.Locomotion.LocomotionComponent))]
	[Union(170, typeof(ActorProfileComponent))]
	[Union(200, typeof(RigidBodyComponent))]
	[Union(210, typeof(Entities.Components.Physics.SphereColliderComponent))]
	[Union(220, typeof(Entities.Components.Physics.BoxColliderComponent))]
	[Union(230, typeof(Entities.Components.Physics.CapsuleColliderComponent))]
	[Union(240, typeof(Entities.Components.Physics.MeshColliderComponent))]
	[Union(310, typeof(Entities.Components.Animation.IK.StaticLimitComponent))]
	[Union(320, typeof(Entities.Components.Animation.IK.HingeLimitComponent))]
	[Union(330, typeof(Entities.Components.Animation.IK.CharacterJointLimitComponent))]
	[Union(340, typeof(PositionOffsetComponent))]
	[Union(350, typeof(PositionRotationOffsetComponent))]
	[Union(401, typeof(Entities.Components.Material.MaterialComponent))]
	[Union(500, typeof(CoilProComponent))]
	[Union(501, typeof(Entities.Components.Mesh.CoilProMeshComponent))]
	[Union(2000, typeof(NullComponent))]
	[Union(3100, typeof(AnimatableComponent))]
	[Union(3110, typeof(LiveInput.LiveInputComponent))]
	[Union(3120, typeof(RotationOffsetComponent))]
	[Union(3130, typeof(CustomPropertiesComponent))]
	[Union(3140, typeof(RelationshipsComponent))]
	[Union(3150, typeof(SocketComponent))]
	[Union(3160, typeof(GhostComponent))]
	[Union(3170, typeof(MediaPipeComponent))]
	[Union(3180, typeof(MediaPipeDotsComponent))]
	[Union(3190, typeof(MediaPipeSkeletonComponent))]
	[Union(3200, typeof(SkeletalLiveInputComponent))]
	[Union(3201, typeof(SkeletalFrameComponent))]
	[Union(3210, typeof(RetargetedSkinSourceComponent))]
	[Union(3211, typeof(RetargetedSkinConfigurationsComponent))]
	[Union(3212, typeof(UnpairedRetargetedSkinOffsetComponent))]
	[Union(3220, typeof(VisionInputComponent))]
	[Union(3221, typeof(VisionLandmarksComponent))]
	[Union(3222, typeof(VisionSkeletonComponent))]
	[Union(4000, typeof(HumanoidControlRigComponent))]
	[Union(4001, typeof(KinematicModelComponent))]
	[Union(4010, typeof(ImportedRootComponent))]
	[Union(4020, typeof(TrackerComponent))]
	[Union(4030, typeof(FBXSkeletonBoneComponent))]
	public abstract class EntityComponent : IEntityComponent, IHaveGuid
    {
	    /// <summary>
	    /// <para>Constant time identifier for this <see cref="IEntityComponent"/>.</para>
	    /// <para>This is a 128 bit fixed length string based on the genuine <see cref="Guid"/> type.</para>
	    /// </summary>
		[Key("guid")]
        public Guid guid { get; set; }

				// Defaults to the runtime class name, so subclasses get a distinct name without
				// overriding. ToString joins it to the entity name.
				[IgnoreMember]
        public virtual string Name { get { return GetType().Name; } }

				[IgnoreMember]
				public abstract string FriendlyName { get; }


	    /// <summary>
	    /// An Entity is set for this component when it has been initialized so that the component can interact with the Entity
	    /// </summary>
	    [IgnoreMember]
		public Entity entity { get; protected set; }

		// Until this runs, entity is null, so ChangeId and TryGetValueForProperty, which
		// dereference entity, cannot succeed before it. Overrides must call the base to set
		// entity.
		public virtual void InitEntity(Entity entity)
		{
			this.entity = entity;
		}

        public EntityComponent()
        {
            guid = GuidFactory.GenerateUniqueGuid();
		}

		internal void ChangeId(Guid newId)
		{
			Guid oldId = guid;
			// The new id is assigned first, and the old one is kept so handlers can match entries
			// still pointing at it.
			guid = newId;

			UpdateComponentsReferencingThis(oldId, newId);
		}

		private void UpdateComponentsReferencingThis(Guid oldId, Guid newId)
		{
			// Walks every reference handler the world's indexer lists, not only those on this
			// entity.
			foreach (var reference in entity.world.Indexer.IComponentReferenceIDHandlers)
			{
				reference.Internal_UpdateId(oldId, newId);
			}
		}

        public override string ToString()
        {
            // With no entity, the null-conditional yields null, which concatenates as empty and
            // gives for example ".TransformComponent".
            return entity?.name + "." + Name;
		}

		internal bool TryGetValueForProperty(string propertyName, out object value)
		{
			// When no AnimatableComponent is found, or it has no path for this property, value is
			// set to null and the method returns false.
			if (entity.root.TryGetComponentInChildren(out AnimatableComponent animationSet))
			{
				var path = animationSet.GetPathForAnimationAttributeInComponentByPropertyName(this, propertyName);
				if (path != null)
				{
					value = path.targetProperty.GetValue();
					return true;
				}
			}
			value = null;
			return false;
		}
    }
}
