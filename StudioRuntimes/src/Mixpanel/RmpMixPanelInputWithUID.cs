/*
 * Pairs a tracking event with a numeric id; both are set once in the constructor and are read-only
 * after that.
 */
using GarmeDor.models.inputs;

namespace StudioRuntimes.Mixpanel
{
	public class RmpMixPanelInputWithUID
	{
		public long Id { get; }
		public RmpMixpanelInput rmpMixPanelInput { get;  }

		public RmpMixPanelInputWithUID(long id, RmpMixpanelInput input)
		{
			this.Id = id;
			this.rmpMixPanelInput = input;
		}
	}
}
