/*
 * Drives one face mesh from another by copying blendshape deform values across channels that share
 * a name. Execute resolves the constrained (destination) mesh and the source mesh from the
 * animatables and passes both to the static Run, which can also be called directly. Only the first
 * blendshape set of each mesh is used. The constraint reports two component slots, with slot 1
 * being the source reference, and Copy clones that reference alongside the base copy.
 */
using System;
using Entities.Character.Humanoid;
using Entities.Components;
using EntityTypes.Animation;
using EntityTypes.BlendShapes;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;

namespace Entities.Animation.Constraints
{
	/// <summary>
	/// This does a retargeting between two faces.
	/// It dictates movement of a mesh face by another mesh face.
	/// </summary>
	public class FaceRetargetingConstraint : ComponentConstraint<MeshBaseComponent>
	{
		/// <summary>
		/// Serialized under the MessagePack key "source"; the setter is private, so only this
		/// class, in Copy, replaces it.
		/// </summary>
		[Key("source"), ExposedProperty("Source", false, false)]
		public ConstraintComponentReference<MeshBaseComponent> sourceComponent { get; private set; } = new();

		[IgnoreMember]
		public override string FriendlyName => "Face Retargeting";

		/// <summary>
		/// Both slots, whatever the index, expect a MeshBaseComponent.
		/// </summary>
		public override Type GetSourceComponentType(int index) => typeof(MeshBaseComponent);

		[IgnoreMember]
		public override int componentCount => 2;

		public override void Execute(ReadOnlySpan<BaseAnimatableReference> animatables, bool forceExecute = false)
		{
			var dst = constrainedComponent.GetReferencedComponent(animatables);
			var source = sourceComponent.GetReferencedComponent(animatables);
			Run(dst, source);
		}

		public static void Run(MeshBaseComponent dst, MeshBaseComponent source)
		{
			// Returns without change when either mesh is missing, has no blendshape sets, or has
			// an empty first set.
			if (dst == null || source == null) return;

			if (dst.blendshapes.Length == 0 || source.blendshapes.Length == 0) return;
			if (dst.blendshapes[0].numberOfChannels == 0 || source.blendshapes[0].numberOfChannels == 0) return;

			var src_shape = source.blendshapes[0];
			var dst_shape = dst.blendshapes[0];

			// Walks the source channels; a source channel with no same-named destination channel
			// is skipped, and destination channels with no source match keep their current values.
			for (int i = 0; i < src_shape.numberOfChannels; i++)
			{
				if (dst_shape.TryFindChannelByName(src_shape.GetChannelName(i), out BlendshapeChannel dst_channel))
				{
					dst_channel.SetDeformValue(src_shape.GetChannelDeformValue(i));
				}
			}
		}

		/// <summary>
		/// Index 1 maps to the source reference; every other index is handed to the base
		/// implementation.
		/// </summary>
		protected override bool TryGetConstraintComponentReferenceByIndex(int index, out IConstraintComponentReference componentreference)
		{
			if (index == 1)
			{
				componentreference = sourceComponent;
				return true;
			}

			return base.TryGetConstraintComponentReferenceByIndex(index, out componentreference);
		}

		public override BaseConstraint Copy()
		{
			// The replaced reference gives the copy its own source reference rather than this
			// instance's.
			var copy = base.Copy() as FaceRetargetingConstraint;
			copy.sourceComponent = sourceComponent.Copy() as ConstraintComponentReference<MeshBaseComponent>;
			return copy;
		}
	}
}
