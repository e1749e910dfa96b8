/*
 * Publishes an event by writing it to the shared database instead of sending it; a separate
 * processor posts stored events later.
 */
using System.Threading.Tasks;
using EntityTypes;
using GarmeDor.models.inputs;
using Serilog;

namespace StudioRuntimes.Mixpanel
{
	public class MixpanelEventPublisherWithPersistence : IMixpanelEventPublisher
	{
		private readonly MixpanelDatabase mixpanelPersistence;

		public MixpanelEventPublisherWithPersistence(MixpanelDatabase mixpanelPersistence)
		{
			this.mixpanelPersistence = mixpanelPersistence;
		}

		public Task SendMixPanelEvent(RmpMixpanelInput input)
		{
			return mixpanelPersistence.StoreNewEvent(input);
		}
	}
}
