/*
 * Records face-capture data into sampled animation curves: one half-precision curve per facial
 * channel plus three quaternion curves for the head and each eye. OnPrepareCache, reached through
 * the base class's TryPrepareRecordingCurvesCache, creates these curves, registers them on the
 * recording action and links each to the shared timestamp curve. Each record call then appends one
 * key per curve at the timestamp index the base class just assigned. Preparing must come first,
 * because both record methods use the fields it fills.
 */
using System;
using Entities.Animation.AnimXCurves;
using Entities.Components.LiveInput;
using EntityTypes;
using EntityTypes.LiveInputFrames;

namespace Entities.Animation.Actions.LiveFrameCache
{
    public class FaceCaptureFrameCache : BaseLiveFrameCache
    {
        private FloatCurve[] facialChannelsCurves = null;
        private QuaternionCurve headRotationCurve = null;
        private QuaternionCurve eyeRotationCurve0 = null;
        private QuaternionCurve eyeRotationCurve1 = null;

        protected override void OnFreeCache()
        {
            facialChannelsCurves = null;
            headRotationCurve = null;
            eyeRotationCurve0 = null;
            eyeRotationCurve1 = null;
        }

        protected override bool OnPrepareCache(AddCurveToActionOptions options)
        {
            int numIndices = 52;
            facialChannelsCurves = new FloatCurve[numIndices];
            for (int i = 0; i < numIndices; i++)
            {
                string facialChannelString = EntityTypes.hypFaceAPP.FaceShapesDefinitions.GetName(i);
                // Upper-cases only the first letter (for example "abc" becomes "Abc") so the name
                // matches the component property that the path lookup resolves.
                string chan = char.ToUpper(facialChannelString[0]) + facialChannelString.Substring(1);
                SampledHalfCurveToAction(out facialChannelsCurves[i], chan, options);
            }

            SampledQuatCurveToAction(out headRotationCurve, "HeadRotation", options);
            SampledQuatCurveToAction(out eyeRotationCurve0, "EyeRotation0", options);
            SampledQuatCurveToAction(out eyeRotationCurve1, "EyeRotation1", options);

            return true;
        }

        protected override void OnRecordComponent(Entity syncedRootEntity, TimeLong timeStamp, int timeStampIndex)
        {
            var opts = new FCurveUtils.AddKeyOptions(timeStamp, timeStampIndex);

            // If no FaceCaptureComponent is found, nothing is keyed here, although the base class
            // has already added a timestamp key for this call.
            var frameComp = syncedRootEntity.GetComponentInChildren<FaceCaptureComponent>();
            if (frameComp != null)
            {
                for (int i = 0; i < facialChannelsCurves.Length; i++)
                {
                    FCurveUtils.AddKeyEx(facialChannelsCurves[i], frameComp.GetValueByIndex(i), opts);
                }
                FCurveUtils.AddKeyEx(headRotationCurve, frameComp.HeadRotation, opts);
                FCurveUtils.AddKeyEx(eyeRotationCurve0, frameComp.EyeRotation0, opts);
                FCurveUtils.AddKeyEx(eyeRotationCurve1, frameComp.EyeRotation1, opts);
            }
        }

        protected override void OnRecordFrame(Entity syncedRootEntity, TimeLong timeStamp, int timeStampIndex,
            BaseLiveInputFrame baseFrame, double fraction = 1d)
        {
            // Unlike the component path, frame keys carry the caller's fraction.
            var opts = new FCurveUtils.AddKeyOptions(timeStamp, timeStampIndex, true, fraction);
            // The cast throws if a frame of another type is passed in.
            var frame = (FaceFrame)baseFrame;
            // Requires shapeValues to hold at least one value per channel curve.
            for (int i = 0; i < facialChannelsCurves.Length; i++)
            {
                FCurveUtils.AddKeyEx(facialChannelsCurves[i], frame.shapeValues[i], opts);
            }

            FCurveUtils.AddKeyEx(headRotationCurve, frame.headRotation, opts);
            FCurveUtils.AddKeyEx(eyeRotationCurve0, frame.leftEyeRotation, opts);
            FCurveUtils.AddKeyEx(eyeRotationCurve1, frame.rightEyeRotation, opts);
        }

        protected override void OnRecordingFinished(TimeLong duration)
        {
            // Unused by now because we don't do any post actions on the data
        }
    }
}
