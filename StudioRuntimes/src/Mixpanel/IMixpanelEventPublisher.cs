using System.Threading.Tasks;
using GarmeDor.models.inputs;

namespace StudioRuntimes.Mixpanel
{
	/// <summary>
	/// Publishes one analytics event.
	/// </summary>
	public interface IMixpanelEventPublisher
	{
		Task SendMixPanelEvent(RmpMixpanelInput input);
	}
}
