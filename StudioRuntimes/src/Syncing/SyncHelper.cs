/*
 * Compares local and server copies of assets, textures, presets and asset groups. Each difference
 * becomes a SyncingPair whose SyncPairStatus tells the caller which side to update. Most checks
 * run two passes: local items matched against online items, then online items matched against
 * local ones, so a single item can yield a pair from each pass. The list overloads match with
 * linear FirstOrDefault scans on ID, and the dictionary overloads use key lookups on ID or
 * preset_id. The methods only read the items and return new lists. The shared Serilog logger
 * records each decision.
 */
using System.Collections.Generic;
using System.Linq;
using Entities.Abstractions.Helper;
using Entities.Helper;
using Entities.Persistence.Texture;
using GarmeDor.models;
using GarmeDor.models.assets;
using StudioRuntimes.Syncing.Pair;

namespace StudioRuntimes.Syncing
{
    /// <summary>
    /// NOT_SYNCED_TIMESTAMP (0) is compared against localSyncTimestamp in the dictionary check to
    /// tell a never-synced local item from one the server no longer has.
    /// </summary>
    public static class TimestampHelper
    {
        public const long ALL = -1;
        internal const long NOT_SYNCED_TIMESTAMP = 0;

        public static long GetUnixNow()
        {
            return TimeHelper.NowInUnixMilliseconds();
        }
    }

    internal static class SyncingHelper
    {
        /// <summary>
        /// Reads the same clock as TimestampHelper.GetUnixNow, through the internal helper.
        /// </summary>
        internal static long GetUnixNow()
        {
            return TimeHelper.NowInUnixMilliseconds();
        }

        private static readonly Serilog.ILogger s_logger = Logger.GetLogger().ForContext(typeof(SyncingHelper));

        /// <summary>
        /// Only considers assets present on both sides, and compares local-sync and server-sync
        /// markers rather than last_modified. Assets on one side only produce no pair, and both
        /// passes can match the same asset, giving it two pairs.
        /// </summary>
        internal static List<SyncingPair<RmpAssetBase>> CheckSyncingStatusForRmpAssets(IReadOnlyList<RmpAsset> localItems, IReadOnlyList<RmpAsset> onlineItems)
        {
            var syncingPairs = new List<SyncingPair<RmpAssetBase>>();
            foreach (var localItem in new List<RmpAsset>(localItems))
            {
                var onlineItem = onlineItems.FirstOrDefault(x => x.ID == localItem.ID);
                if (onlineItem == null)
                {
                    continue;
                }

                // A local deletion that is still live online is skipped in this pass. For example,
                // local is_deleted true and online false gives no ModifiedLocalDiff, even if
                // localLastModified is newer.
                if (localItem.is_deleted && !onlineItem.is_deleted)
                {
                    continue;
                }

                // Example: localLastModified 2000 and localSyncTimestamp 1500 gives
                // ModifiedLocalDiff. Equal values mean nothing changed locally since the last
                // sync.
                if (localItem.localLastModified > localItem.localSyncTimestamp)
                {
                    s_logger.Debug("Newer local item version to sync in database");
                    syncingPairs.Add(new SyncingPair<RmpAssetBase>(localItem, onlineItem, SyncPairStatus.ModifiedLocalDiff));
                }
            }

            foreach (var onlineItem in onlineItems)
            {
                var localItem = localItems.FirstOrDefault(x => x.ID == onlineItem.ID);
                if (localItem == null)
                {
                    continue;
                }

                // Mirrors the skip above: an online deletion of an item that is still live locally
                // is left out here.
                if (!localItem.is_deleted && onlineItem.is_deleted)
                {
                    continue;
                }

                // Only a strictly newer server_sync_ts on the server copy triggers
                // ModifiedOnlineDiff.
                if (onlineItem.server_sync_ts > localItem.server_sync_ts)
                {
                    s_logger.Debug("Newer database item version to sync in local");
                    syncingPairs.Add(new SyncingPair<RmpAssetBase>(localItem, onlineItem, SyncPairStatus.ModifiedOnlineDiff));
                }
            }

            return syncingPairs;
        }

        /// <summary>
        /// One-sided check: every item whose last_modified is later than its localSyncTimestamp
        /// becomes ModifiedLocal, with null as the online side. An empty list returns an empty
        /// result.
        /// </summary>
        internal static List<SyncingPair<RmpAssetBase>> CheckSyncingStatus<T>(List<T> localItems) where T : RmpAssetBase
        {
            var syncingPairs = new List<SyncingPair<RmpAssetBase>>();
            // Copies the items into a List<RmpAssetBase> so the loop works on the base type
            // expected by SyncingPair<RmpAssetBase>.
            foreach (var localItem in new List<RmpAssetBase>(localItems))
            {
                if (localItem.last_modified > localItem.localSyncTimestamp)
                {
                    syncingPairs.Add(new SyncingPair<RmpAssetBase>(localItem, null, SyncPairStatus.ModifiedLocal));
                }
            }

            return syncingPairs;
        }

        /// <summary>
        /// Full two-way comparison on last_modified. Local-only items become NewLocal and
        /// online-only items become NewOnline. Shared items go to whichever side is strictly newer,
        /// so equal timestamps produce no pair, and ModifiedLocal and ModifiedOnline never both
        /// occur for one ID.
        /// </summary>
        internal static List<SyncingPair<RmpAssetBase>> CheckSyncingStatus<T>(IReadOnlyList<T> localItems, IReadOnlyList<T> onlineItems) where T : RmpAssetBase
        {
            var syncingPairs = new List<SyncingPair<RmpAssetBase>>();
            foreach (var localItem in new List<RmpAssetBase>(localItems))
            {
                var onlineItem = onlineItems.FirstOrDefault(x => x.ID == localItem.ID);
                if (onlineItem == null)
                {
                    s_logger.Verbose("New local item to sync in database, {@item}", localItem);
                    syncingPairs.Add(new SyncingPair<RmpAssetBase>(localItem, null, SyncPairStatus.NewLocal));
                    continue;
                }

                // A local deletion wins only when it is also the newer change. For example, local
                // deleted at 300 and online live at 200 gives DeletedLocal. If online is newer,
                // nothing matches in this pass and the online pass adds ModifiedOnline.
                if (localItem.is_deleted && !onlineItem.is_deleted && localItem.last_modified > onlineItem.last_modified)
                {
                    s_logger.Verbose("Deleted local item to sync in database, {@item}", localItem);
                    syncingPairs.Add(new SyncingPair<RmpAssetBase>(localItem, onlineItem, SyncPairStatus.DeletedLocal));
                    continue;
                }

                if (localItem.last_modified > onlineItem.last_modified)
                {
                    s_logger.Verbose("Newer local item version to sync in database, {@item}", localItem);
                    syncingPairs.Add(new SyncingPair<RmpAssetBase>(localItem, onlineItem, SyncPairStatus.ModifiedLocal));
                }
            }

            foreach (var onlineItem in onlineItems)
            {
                var localItem = localItems.FirstOrDefault(x => x.ID == onlineItem.ID);
                if (localItem == null)
                {
                    s_logger.Verbose("New database item to sync in local, {@item}", onlineItem);
                    syncingPairs.Add(new SyncingPair<RmpAssetBase>(null, onlineItem, SyncPairStatus.NewOnline));
                    continue;
                }

                // This runs before any timestamp test, so an online deletion reaches a live local
                // item whatever the times. If the local copy was newer, the first pass has already
                // added ModifiedLocal, giving two pairs for the same ID.
                if (!localItem.is_deleted && onlineItem.is_deleted)
                {
                    s_logger.Debug("Deleted online item to sync in local, {@item}", onlineItem);
                    syncingPairs.Add(new SyncingPair<RmpAssetBase>(localItem, onlineItem, SyncPairStatus.DeletedOnline));
                    continue;
                }

                if (onlineItem.last_modified > localItem.last_modified)
                {
                    s_logger.Debug("Newer database item version to sync in local, {@item}", onlineItem);
                    syncingPairs.Add(new SyncingPair<RmpAssetBase>(localItem, onlineItem, SyncPairStatus.ModifiedOnline));
                    continue;
                }
            }

            return syncingPairs;
        }

        /// <summary>
        /// Same rules as the list overload of CheckSyncingStatusForRmpAssets. TryGetValue on each
        /// item's ID replaces the linear scan.
        /// </summary>
        internal static List<SyncingPair<RmpAssetBase>> CheckSyncingStatusForRmpAssets(IDictionary<string, RmpAsset> localItems, IDictionary<string, RmpAsset> onlineItems)
        {
            var syncingPairs = new List<SyncingPair<RmpAssetBase>>();
            foreach (var localItem in localItems.Values)
            {
                RmpAsset onlineItem = null;
                if (onlineItems.TryGetValue(localItem.ID, out var item))
                    onlineItem = item;

                if (onlineItem == null)
                {
                    continue;
                }

                if (localItem.is_deleted && !onlineItem.is_deleted)
                {
                    continue;
                }

                if (localItem.localLastModified > localItem.localSyncTimestamp)
                {
                    s_logger.Debug("Newer local item version to sync in database");
                    syncingPairs.Add(new SyncingPair<RmpAssetBase>(localItem, onlineItem, SyncPairStatus.ModifiedLocalDiff));
                }
            }

            foreach (var onlineItem in onlineItems.Values)
            {
                RmpAsset localItem = null;
                if (localItems.TryGetValue(onlineItem.ID, out var item))
                    localItem = item;

                if (localItem == null)
                {
                    continue;
                }

                if (!localItem.is_deleted && onlineItem.is_deleted)
                {
                    continue;
                }

                if (onlineItem.server_sync_ts > localItem.server_sync_ts)
                {
                    s_logger.Debug("Newer database item version to sync in local");
                    syncingPairs.Add(new SyncingPair<RmpAssetBase>(localItem, onlineItem, SyncPairStatus.ModifiedOnlineDiff));
                }
            }

            return syncingPairs;
        }

        /// <summary>
        /// Only online textures are examined. A texture whose md5 is missing from the local texture
        /// library and that also has a local record with the same ID becomes NewOnline, paired with
        /// that record. Online textures without a local record, and local-only textures, produce no
        /// pair.
        /// </summary>
        internal static List<SyncingPair<RmpAssetBase>> CheckSyncingStatusForRmpTextures(IDictionary<string, RmpTexture> localItems, IDictionary<string, RmpTexture> onlineItems, LocalTextureLibrary localTextureLibrary)
        {
            var syncingPairs = new List<SyncingPair<RmpAssetBase>>();
            foreach (var onlineItem in onlineItems.Values)
            {
                if (!localTextureLibrary.LibraryContainsTextureMd5(onlineItem.md5))
                {
                    localItems.TryGetValue(onlineItem.ID, out var localItem);
                    if (localItem != null)
                        syncingPairs.Add(new SyncingPair<RmpAssetBase>(localItem, onlineItem, SyncPairStatus.NewOnline));
                }
            }
            return syncingPairs;
        }

        /// <summary>
        /// Dictionary form of the two-way last_modified comparison. It adds one case for local
        /// items that are missing online.
        /// </summary>
        internal static List<SyncingPair<RmpAssetBase>> CheckSyncingStatus<T>(IDictionary<string, T> localItems, IDictionary<string, T> onlineItems) where T : RmpAssetBase
        {
            var syncingPairs = new List<SyncingPair<RmpAssetBase>>();
            foreach (var localItem in localItems.Values)
            {
                RmpAssetBase onlineItem = null;
                if (onlineItems.TryGetValue(localItem.ID, out var item))
                    onlineItem = item;

                if (onlineItem == null)
                {
                    // A localSyncTimestamp still at NOT_SYNCED_TIMESTAMP gives NewLocal. Any other
                    // value means the item was synced before and is now gone from the server, so
                    // it gets PermanentlyDeletedOnline. For example, 0 gives NewLocal and 1700
                    // gives PermanentlyDeletedOnline.
                    if (localItem.localSyncTimestamp == TimestampHelper.NOT_SYNCED_TIMESTAMP)
                    {
                        s_logger.Verbose("New local item to sync in database, {@item}", localItem);
                        syncingPairs.Add(new SyncingPair<RmpAssetBase>(localItem, null, SyncPairStatus.NewLocal));
                    }
                    else
                    {
                        s_logger.Verbose("Local item not found on server any more, {@item}", localItem);
                        syncingPairs.Add(new SyncingPair<RmpAssetBase>(localItem, null, SyncPairStatus.PermanentlyDeletedOnline));
                    }
                    continue;
                }

                if (localItem.is_deleted && !onlineItem.is_deleted && localItem.last_modified > onlineItem.last_modified)
                {
                    s_logger.Verbose("Deleted local item to sync in database, {@item}", localItem);
                    syncingPairs.Add(new SyncingPair<RmpAssetBase>(localItem, onlineItem, SyncPairStatus.DeletedLocal));
                    continue;
                }

                if (localItem.last_modified > onlineItem.last_modified)
                {
                    s_logger.Verbose("Newer local item version to sync in database, {@item}", localItem);
                    syncingPairs.Add(new SyncingPair<RmpAssetBase>(localItem, onlineItem, SyncPairStatus.ModifiedLocal));
                }
            }

            foreach (var onlineItem in onlineItems.Values)
            {
                RmpAssetBase localItem = null;
                if (localItems.TryGetValue(onlineItem.ID, out var item))
                    localItem = item;

                if (localItem == null)
                {
                    s_logger.Verbose("New database item to sync in local, {@item}", onlineItem);
                    syncingPairs.Add(new SyncingPair<RmpAssetBase>(null, onlineItem, SyncPairStatus.NewOnline));
                    continue;
                }

                if (!localItem.is_deleted && onlineItem.is_deleted)
                {
                    s_logger.Debug("Deleted online item to sync in local, {@item}", onlineItem);
                    syncingPairs.Add(new SyncingPair<RmpAssetBase>(localItem, onlineItem, SyncPairStatus.DeletedOnline));
                    continue;
                }

                if (onlineItem.last_modified > localItem.last_modified)
                {
                    s_logger.Debug("Newer database item version to sync in local, {@item}", onlineItem);
                    syncingPairs.Add(new SyncingPair<RmpAssetBase>(localItem, onlineItem, SyncPairStatus.ModifiedOnline));
                    continue;
                }
            }

            return syncingPairs;
        }

        /// <summary>
        /// Applies the same two-way last_modified rules as the generic check, typed to RmpPreset
        /// and matched on preset_id instead of ID. A local-only preset is always NewLocal, with no
        /// never-synced test.
        /// </summary>
        internal static List<SyncingPair<RmpPreset>> CheckSyncingStatus(IDictionary<string, RmpPreset> localItems, IDictionary<string, RmpPreset> onlineItems)
        {
            var syncingPairs = new List<SyncingPair<RmpPreset>>();
            foreach (var localItem in localItems.Values)
            {
                RmpPreset onlineItem = null;
                if (onlineItems.TryGetValue(localItem.preset_id, out var item))
                    onlineItem = item;

                if (onlineItem == null)
                {
                    s_logger.Verbose("New local item to sync in database, {@item}", localItem);
                    syncingPairs.Add(new SyncingPair<RmpPreset>(localItem, null, SyncPairStatus.NewLocal));
                    continue;
                }

                if (localItem.is_deleted && !onlineItem.is_deleted && localItem.last_modified > onlineItem.last_modified)
                {
                    s_logger.Verbose("Deleted local item to sync in database, {@item}", localItem);
                    syncingPairs.Add(new SyncingPair<RmpPreset>(localItem, onlineItem, SyncPairStatus.DeletedLocal));
                    continue;
                }

                if (localItem.last_modified > onlineItem.last_modified)
                {
                    s_logger.Verbose("Newer local item version to sync in database, {@item}", localItem);
                    syncingPairs.Add(new SyncingPair<RmpPreset>(localItem, onlineItem, SyncPairStatus.ModifiedLocal));
                    continue;
                }
            }

            foreach (var onlineItem in onlineItems.Values)
            {
                RmpPreset localItem = null;
                if (localItems.TryGetValue(onlineItem.preset_id, out var item))
                    localItem = item;

                if (localItem == null)
                {
                    s_logger.Verbose("New database item to sync in local, {@item}", onlineItem);
                    syncingPairs.Add(new SyncingPair<RmpPreset>(null, onlineItem, SyncPairStatus.NewOnline));
                    continue;
                }

                if (!localItem.is_deleted && onlineItem.is_deleted)
                {
                    s_logger.Debug("Deleted online item to sync in local, {@item}", onlineItem);
                    syncingPairs.Add(new SyncingPair<RmpPreset>(localItem, onlineItem, SyncPairStatus.DeletedOnline));
                    continue;
                }

                if (onlineItem.last_modified > localItem.last_modified)
                {
                    s_logger.Debug("Newer database item version to sync in local, {@item}", onlineItem);
                    syncingPairs.Add(new SyncingPair<RmpPreset>(localItem, onlineItem, SyncPairStatus.ModifiedOnline));
                    continue;
                }
            }

            return syncingPairs;
        }

        /// <summary>
        /// Reports only presence differences: groups found locally but not online are NewLocal, and
        /// the reverse are NewOnline. Groups present on both sides produce no pair, whatever their
        /// timestamps or deletion flags.
        /// </summary>
        internal static List<SyncingPair<RmpAssetBase>> CheckSyncingStatusForAssetGroups(IDictionary<string, RmpAssetGroup> localItems, IDictionary<string, RmpAssetGroup> onlineItems)
        {
            var syncingPairs = new List<SyncingPair<RmpAssetBase>>();
            foreach (var localItem in localItems.Values)
            {
                RmpAssetBase onlineItem = null;
                if (onlineItems.TryGetValue(localItem.ID, out var item))
                    onlineItem = item;

                if (onlineItem == null)
                {
                    s_logger.Verbose("New local item to sync in database, {@item}", localItem);
                    syncingPairs.Add(new SyncingPair<RmpAssetBase>(localItem, null, SyncPairStatus.NewLocal));
                }
            }

            foreach (var onlineItem in onlineItems.Values)
            {
                RmpAssetBase localItem = null;
                if (localItems.TryGetValue(onlineItem.ID, out var item))
                    localItem = item;

                if (localItem == null)
                {
                    s_logger.Verbose("New database item to sync in local, {@item}", onlineItem);
                    syncingPairs.Add(new SyncingPair<RmpAssetBase>(null, onlineItem, SyncPairStatus.NewOnline));
                }
            }

            return syncingPairs;
        }
    }
}
