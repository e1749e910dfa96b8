/*
 * Concrete TimeActionInstanceLayer that adds no behaviour of its own: each constructor forwards to
 * the base, and the protected parameterless one is the constructor MessagePack uses when
 * deserializing.
 */
using Entities.Animation.Actions;
using Entities.Animation.Actions.LiveActions;
using Entities.Components;
using Entities.Components.Reference;
using Entities.Helper;
using EntityTypes;
using MessagePack;
using Serilog;

namespace Entities.Animation.Layers
{
	public class BakedTimeActionInstanceLayer : TimeActionInstanceLayer
	{
		[SerializationConstructor]
		protected BakedTimeActionInstanceLayer() : base()
		{
		}

		public BakedTimeActionInstanceLayer(string actionName) : base(actionName)
		{

		}

		public BakedTimeActionInstanceLayer(TimeAction timeAction) : base(timeAction)
		{
		}
	}
}
