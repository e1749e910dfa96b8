/*
 * Groups event-argument classes for live input and recording. Two of them carry an optional
 * ManualResetEventSlim that a handler signals through Set, which releases code waiting on that
 * event; a null event makes Set do nothing. The rest carry pairing, coil add and remove, and
 * smartglove and coil availability data, set only by their constructors. The last three do not
 * derive from EventArgs.
 */
namespace Entities.Events
{
    using System;
    using System.Threading;
    using Entities.Animation;
    using Entities.Animation.Actions.LiveActions;
    using Entities.Animation.ClipPlayer;
    using Entities.Components.LiveInput;

    public class LiveInputEvents
    {
        public class LiveInputAssetsEventArg : EventArgs
        {
            /// <summary>
            /// Supplied by whoever raises the event. This class only signals it and never resets or
            /// disposes it.
            /// </summary>
            readonly ManualResetEventSlim _resetEvent;
            public Entity liveInputEntity { get; }
            public BaseLiveAction liveInputAction { get; }

            public LiveInputAssetsEventArg(Entity liveInputEntity, BaseLiveAction liveInputAction, ManualResetEventSlim resetEvent)
            {
                this.liveInputEntity = liveInputEntity;
                this.liveInputAction = liveInputAction;
                _resetEvent = resetEvent;
            }

            public void Set()
            {
                // Once set, a ManualResetEventSlim stays signaled until it is reset, so calling
                // Set more than once does no harm, and later waiters pass straight through.
                _resetEvent?.Set();
            }
        }

        public class RecordingAssetsEventArg : EventArgs
        {
            readonly ManualResetEventSlim _resetEvent;

            public IClipPlayer NewClip { get; }
            /// <summary>
            /// Passed through unchanged as object; its real type is whatever the raiser supplied.
            /// </summary>
            public object RecordingContext { get; }

            public RecordingAssetsEventArg(IClipPlayer clip, ManualResetEventSlim resetEvent, object recordingContext)
            {
                NewClip = clip;
                RecordingContext = recordingContext;
                _resetEvent = resetEvent;
            }

            public void Set()
            {
                _resetEvent?.Set();
            }
        }

        public class PairStatusEventArgs : EventArgs
        {
            public bool WasPaired { get; }
            public LiveActorClip LiveClip { get; }
            public BaseLiveAction LiveAction { get; }

            public PairStatusEventArgs(bool wasPaired, LiveActorClip liveClip, BaseLiveAction liveAction)
            {
                WasPaired = wasPaired;
                LiveClip = liveClip;
                LiveAction = liveAction;
            }
        }

        /// <summary>
        /// This and the two classes below do not derive from EventArgs, so they cannot be passed
        /// where an EventArgs is required.
        /// </summary>
        public class LiveActorClipAddCoilEventArg
        {
            public LiveActorClip LiveClip { get; private set; }
            public Entity CoilRootEntity { get; private set; }

            public CoilProLiveAction CoilLiveAction { get; private set; }

            public LiveActorClipAddCoilEventArg(LiveActorClip liveClip, Entity coilRootEntity, CoilProLiveAction liveAction)
            {
                LiveClip = liveClip;
                CoilRootEntity = coilRootEntity;
                CoilLiveAction = liveAction;
            }
        }

        public class LiveActorClipRemoveCoilEventArg
        {
            public LiveActorClip LiveClip { get; private set; }
            public LiveActorClipRemoveCoilEventArg(LiveActorClip liveClip) => LiveClip = liveClip;
        }

        public class SmartglovesCoilProAvailableEventArg
        {
            public bool IsCoilProAvailable { get; private set; }
            public SmartglovesComponent Smartglove { get; private set; }
            public CoilProComponent CoilPro { get; private set; }
            public CoilProLiveAction LiveAction { get; private set; }

            /// <summary>
            /// The bool parameter is named state but is exposed as IsCoilProAvailable.
            /// </summary>
            public SmartglovesCoilProAvailableEventArg(bool state, SmartglovesComponent smartglove, CoilProComponent coilPro, CoilProLiveAction liveAction)
            {
                IsCoilProAvailable = state;
                Smartglove = smartglove;
                CoilPro = coilPro;
                LiveAction = liveAction;
            }
        }
    }
}
