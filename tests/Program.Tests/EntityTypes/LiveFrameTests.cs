/*
 * Checks live input frame types: hub frames that copy deeply and blend in place, tracker bone
 * names given in either spelling, and timecode strings built from a rounded frame count.
 */
using System.Numerics;
using EntityTypes;
using EntityTypes.Animation;
using EntityTypes.CommandApiTypes;
using EntityTypes.LiveInputFrames;
using Xunit;

namespace Program.Tests.EntityTypes
{
    public class LiveFrameTests
    {
        [Fact]
        public void HubFramesCopyIndependentlyAndBlend()
        {
            var a = new SensorHubFrame { sensors = new[] { new SensorHubFrameMCU { quaternion = Quaternion.Identity } }, TimeStamp = new TimeLong(10.0) };
            var b = new SensorHubFrame { sensors = new[] { new SensorHubFrameMCU { quaternion = Quaternion.CreateFromAxisAngle(Vector3.UnitY, 1f), position = Vector3.One } }, TimeStamp = new TimeLong(14.0) };

            // Changing the copy's sensor must leave the source's addr at 0, so CopyFrom has to
            // give the copy its own sensor entries.
            var copy = SensorHubFrame.CopyFrom(a);
            copy.sensors[0].addr = 9;
            Assert.Equal(0, a.sensors[0].addr);

            // Lerp writes into a. Its time becomes 10 + 0.25 × (14 − 10) = 11 and its position
            // moves 0.25 of the way to (1,1,1). The blended rotation keeps unit length.
            SensorHubFrame.Lerp(a, b, 0.25);
            Assert.Equal(11.0, a.TimeStamp.GetSecondsDouble(), 6);
            Assert.Equal(1f, a.sensors[0].quaternion.Length(), 4);
            Assert.Equal(new Vector3(0.25f), a.sensors[0].position);
        }

        [Fact]
        public void TrackerBoneNamesResolveInEitherSpelling()
        {
            var input = new CommandAPITrackerInput { boneAttached = "LEFT_HAND" };
            Assert.True(input.UpdateBoneAttached());
            Assert.Equal(HumanBodyBone.LEFT_HAND, input.boneAttachedIndex);

            input.boneAttached = "RightUpperLeg";
            Assert.True(input.UpdateBoneAttached());
            Assert.Equal(HumanBodyBone.RIGHT_UPPER_LEG, input.boneAttachedIndex);

            // A name matching no bone in either spelling makes UpdateBoneAttached return false.
            input.boneAttached = "Jaw";
            Assert.False(input.UpdateBoneAttached());
        }

        [Fact]
        public void TimecodesSplitTheRoundedFrameCountAtTheRoundedRate()
        {
            // 0.996 s at 100 fps is 99.6 frames, rounded to 100, which is one whole second. 3600 s
            // at 29.97 fps is 107892 frames; split at the rounded rate of 30 per second, that
            // gives 3596 s (59 min 56 s) and 12 frames.
            Assert.Equal("00:00:01:00", TimeLong.Seconds(0.996d).ToTimeCodeString(new TimeFrameRate(100d)));
            Assert.Equal("00:59:56:12", new Time(3600f).ToTimeCodeString(new TimeFrameRate(29.97d)));
        }
    }
}
