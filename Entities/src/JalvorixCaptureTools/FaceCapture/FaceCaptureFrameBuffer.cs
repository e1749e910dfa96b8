/*
 * Buffers face-capture frames and turns the newest one into an entity that carries a
 * FaceCaptureComponent. The base buffer queues incoming frames and corrects their timestamps. This
 * subclass supplies the plugin ID and a 60 fps frame time that is used for rewind offsets. It
 * hands entity creation and component updates to the one FaceCaptureFrameToWorldUpdater instance
 * it keeps.
 */
using Entities.Animation.Actions.LiveActions;
using Entities.Components.LiveInput;
using Entities.Pipeline;
using Entities.JalvorixCaptureTools.InputFrameBuffers;
using Entities.JalvorixCaptureTools.SensorHub;
using Entities.JalvorixCaptureTools.SensorHub.Smartglove;
using EntityTypes;
using EntityTypes.LiveInputFrames;
using System.Numerics;

namespace Entities.JalvorixCaptureTools.FaceCapture
{
    public class FaceCaptureFrameBuffer : TypedLiveInputFrameBuffer<EntityTypes.LiveInputFrames.FaceFrame>
    {
        /// <summary>
        /// To be possible to update the world we ened to store some extra information
        /// </summary>
        private FaceCaptureFrameToWorldUpdater faceCaptureFrameToWorldUpdater = new FaceCaptureFrameToWorldUpdater();

        public FaceCaptureFrameBuffer(string deviceID,bool ensureTimestampContinuity = true) : base(-462091950,deviceID, ensureTimestampContinuity)
        {
        }

        /// <summary>
        /// Chains with a null device id and with timestamp continuity turned on.
        /// </summary>
        public FaceCaptureFrameBuffer() : this(null) { /* used by mapping functions where an abstract constructor is needed*/ }

        public override Entity CreateLiveInputRoot()
        {
            // Reads the last frame of the queue currently being written, not the read queue.
            var lastFrame = GetLatestLiveFrameTyped();
            return faceCaptureFrameToWorldUpdater.CreateLiveInputRoot(lastFrame);
        }

        protected override bool OnUpdateLiveInputComponentAndFrame(Entity rootEntity, BaseLiveInputFrame baseFrame)
        {
            var frame = baseFrame as EntityTypes.LiveInputFrames.FaceFrame;

            // No definition frame is passed. The updater adds the component on first use and
            // refreshes it on later calls.
            var component = faceCaptureFrameToWorldUpdater.UpdateFrameToWorld(rootEntity, frame, null);

            // A false result makes the base class set the status to MISSING_DEFINITION_FRAME
            // instead of OK.
            return component!=null;
        }

        /// <summary>
        /// Added to the time offset at each rewind. If the previous stamp was 10 s and the new one
        /// is 2 s, the offset grows by 8 s plus 1/60 s.
        /// </summary>
        public static readonly TimeLong DEFAULT_FACECAPTUREPRODUCT_FRAMETIME = new TimeLong(1.0d / 60.0d);// 60fps

        protected override TimeLong defaultProductFrameTime => DEFAULT_FACECAPTUREPRODUCT_FRAMETIME;
    }
}
