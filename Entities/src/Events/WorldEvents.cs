/*
 * Holds the event arguments raised when recording starts, carrying the entities being recorded as
 * a read-only collection, and when it stops, carrying the recorded clip as an IClipPlayer. Both
 * are set once in their constructors.
 */
namespace Entities.Events
{
    using System;
    using System.Collections.Generic;
    using Entities.Animation.ClipPlayer;
    using Entities.Persistence.IWorld;

    public class WorldEvents
    {
        public class OnRecordingStartedEventArgs : EventArgs
        {
            /// <summary>
            /// The collection reference is stored as given, not copied, so changes the raiser makes
            /// through its own reference stay visible here.
            /// </summary>
            public IReadOnlyCollection<Entity> EntitiesBeingRecorded { get; }

            public OnRecordingStartedEventArgs(IReadOnlyCollection<Entity> entitiesBeingRecorded)
            {
                EntitiesBeingRecorded = entitiesBeingRecorded;
            }
        }

        public class OnRecordingStoppedEventArgs : EventArgs
        {
            public IClipPlayer RecordedClip { get; }

            public OnRecordingStoppedEventArgs(IClipPlayer recordedClip)
            {
                RecordedClip = recordedClip;
            }
        }
    }
}
