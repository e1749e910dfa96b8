/*
 * Holds a single gravity value exposed under the label Gravity; IgnoreMember keeps MessagePack
 * from writing it, so it stays at its 9.81 default unless set at runtime.
 */
using MessagePack;
using Entities.Pipeline.Passes;

using Entities.Helper;

using EntityMathematics;
using EntityMathematics.Extensions;

using EntityTypes.ExposedDetails.Attributes;
using System.Numerics;

using EntityTypes.Animation.Attributes;

namespace Entities.Components
{
	public class PhysicsComponent : EntityComponent
	{
        [IgnoreMember]
		public override string FriendlyName
		{
			get
			{
				return "Physics";
			}
		}

		[IgnoreMember, ExposedProperty("Gravity")]
		public float gravity { get; set; } = 9.81f;
	}
}
