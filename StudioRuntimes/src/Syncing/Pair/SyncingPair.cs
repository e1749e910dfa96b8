/*
 * Pairs the local and online copies of one asset with the sync status that relates them, and picks
 * the copy that status points to.
 */
using System;
using GarmeDor.models;

namespace StudioRuntimes.Syncing.Pair
{
	internal struct SyncingPair<TAsset>
	{
		/// <summary>
		/// PermanentlyDeletedOnline counts as an online change here, yet GetAsset returns the local
		/// copy for it.
		/// </summary>
		public readonly bool IsOnlineChange => status == SyncPairStatus.NewOnline ||
		                                       status == SyncPairStatus.ModifiedOnline ||
		                                       status == SyncPairStatus.ModifiedOnlineDiff ||
		                                       status == SyncPairStatus.DeletedOnline ||
		                                       status == SyncPairStatus.PermanentlyDeletedOnline;
		public TAsset localAsset { get; }
		public TAsset onlineAsset { get; }
		public SyncPairStatus status { get; }

		public SyncingPair(TAsset localAsset, TAsset onlineAsset, SyncPairStatus status)
		{
			this.localAsset = localAsset;
			this.onlineAsset = onlineAsset;
			this.status = status;
		}

		public TAsset GetAsset()
		{
			switch (status)
			{
				case SyncPairStatus.NewLocal:
				case SyncPairStatus.DeletedLocal:
				case SyncPairStatus.ModifiedLocal:
				case SyncPairStatus.ModifiedLocalDiff:
				case SyncPairStatus.PermanentlyDeletedOnline:
					return localAsset;
				case SyncPairStatus.NewOnline:
				case SyncPairStatus.DeletedOnline:
				case SyncPairStatus.ModifiedOnline:
				case SyncPairStatus.ModifiedOnlineDiff:
					return onlineAsset;
			}

			// Reached for any status not listed above, such as UpToDate, which has no single side
			// to return.
			throw new InvalidOperationException();
		}
	}
}
