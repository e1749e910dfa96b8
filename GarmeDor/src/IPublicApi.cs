using System.Threading.Tasks;
using GarmeDor.models.inputs;

namespace GarmeDor
{
    /// <summary>
    /// The public API calls the analytics queue sends through.
    /// </summary>
    public interface IPublicApi
    {
        Task<bool> TrackEvents(RmpBatchEventInput input);
    }
}
