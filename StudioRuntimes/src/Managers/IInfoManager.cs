/*
 * Declares loading a team's promo tiles into an EventList and downloading promo tile and release
 * info images as bytes.
 */
using System.Threading.Tasks;
using Entities.Abstractions.Generics;
using GarmeDor.models;
using GarmeDor.models.ValueObjects;

namespace StudioRuntimes.Managers
{
    public interface IInfoManager
    {
        EventList<RmpPromoTile> PromoTiles { get; }

        Task TryLoadPromoTiles(TeamId teamId);
        Task<byte[]> DownloadPromoTileImage(RmpPromoTile tile);
        Task<byte[]> DownloadReleaseInfoImage(IVersionInfo versionInfo);
    }
}
