/*
 * Keeps a double-buffered copy of one humanoid's pose fresh while a consumer keeps reading it. On
 * each world update it refills the back buffer from the humanoid found by guid in the world's
 * indexer. SwapPose hands the filled buffer to the caller and restarts a timeout clock. If three
 * seconds pass without a swap, or the humanoid can no longer be found, the manager stops and
 * unsubscribes itself, and Start can resubscribe it. One lock guards all of this state.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using Entities.Character.Humanoid;
using Entities.Components;
using Entities.Persistence;
using EventArgs = System.EventArgs;

namespace Entities.Helper
{
    public class PoseSubscriptionManager : IDisposable
    {
        private const double TIMEOUT_TIME = 3.0d;  // seconds

        public bool IsRunning => _isRunning;
        public bool HasAnyUpdate => _hasAnyUpdate;

        /// <summary>
        /// Looked up through the indexer on each read. It is null once the guid no longer resolves
        /// to a HumanoidComponent.
        /// </summary>
        public HumanoidComponent Humanoid => _world.Indexer.GetComponent(_humanoidGuid) as HumanoidComponent;

        // data
        private readonly World _world = null;
        private readonly Guid _humanoidGuid = Guid.Empty;

        // runtime
        private bool _isRunning = false;
        private bool _hasAnyUpdate = false;

        // pose snapshot for thread sync
        private int _poseSnapshotIndex = 0;
        private readonly HumanBodyPose[] _poseSnapshot = new HumanBodyPose[2] { new HumanBodyPose(), new HumanBodyPose() };

        // used time in stopwatch ticks
        private long _lastUpdateTime = 0;

        // sync
        private readonly object _syncObject = new object();

        public PoseSubscriptionManager(World world, HumanoidComponent humanoid)
        {
            _world = world;
            _humanoidGuid = humanoid.guid;

            // The handler stays attached to the world until Stop, Dispose, the timeout or a
            // missing humanoid ends it.
            Start();
        }

        public void Start()
        {
            lock (_syncObject)
            {
                if (!_isRunning)
                {
                    _isRunning = true;
                    _hasAnyUpdate = false;
                    _lastUpdateTime = Stopwatch.GetTimestamp();

                    // Fills the back buffer once up front. If the humanoid is already gone, this
                    // calls Stop, which clears _isRunning, so the handler below is never attached.
                    // The lock is reentrant, so Stop can take it here.
                    UpdatePose();

                    if (_isRunning)
                        _world.onWorldUpdated += World_onWorldUpdated;
                }
            }
        }

        public void Stop()
        {
            lock (_syncObject)
            {
                if (_isRunning)
                {
                    _world.onWorldUpdated -= World_onWorldUpdated;

                    _isRunning = false;
                    _hasAnyUpdate = false;
                }
            }
        }

        /// <summary>
        /// The caller hands in its own pose and gets back the freshly filled one. The index advance
        /// makes the old front slot the next back slot. This method takes _syncObject.
        /// </summary>
        public void SwapPose(ref HumanBodyPose pose)
        {
            lock (_syncObject)
            {
                _poseSnapshotIndex = (_poseSnapshotIndex + 1) % 2;
                (_poseSnapshot[_poseSnapshotIndex], pose) = (pose, _poseSnapshot[_poseSnapshotIndex]);
                // Swapping keeps the subscription alive, because this timestamp resets the timeout
                // measured in World_onWorldUpdated.
                _lastUpdateTime = System.Diagnostics.Stopwatch.GetTimestamp();
            }
        }

        public void Dispose()
        {
            Stop();
        }

        private void World_onWorldUpdated(object sender, EventArgs e)
        {
            lock (_syncObject)
            {
                UpdatePose();

                var now = Stopwatch.GetTimestamp();
                // Stopwatch ticks divided by ticks per second give seconds. For example,
                // 35,000,000 ticks at a frequency of 10,000,000 is 3.5 s, which exceeds the
                // timeout.
                double timeElapsed = (now - _lastUpdateTime) / (double)Stopwatch.Frequency;
                if (timeElapsed > TIMEOUT_TIME)
                {
                    Stop();
                }
            }
        }

        private void UpdatePose()
        {
            if (_world.Indexer.GetComponent(_humanoidGuid) is not HumanoidComponent humanoid)
            {
                Stop();
                return;
            }

            int backIndex = (_poseSnapshotIndex + 1) % 2;
            var backPose = _poseSnapshot[backIndex];

            backPose.InitializeFromHumanoid(humanoid);

            _hasAnyUpdate = true;
        }
    }
}
