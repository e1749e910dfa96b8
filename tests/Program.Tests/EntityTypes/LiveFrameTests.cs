using System.Numerics;
using Entities.Connection.Receivers;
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
        public void SensorAddressAndCommandBitsDecode()
        {
            var sensor = new SensorHubFrameMCU { addr = 70 };
            Assert.Equal((6, 2), (sensor.Link, sensor.Branch));

            sensor.CommandBitSet(SensorHubFrameMCU.LOST_BIT, 1);
            Assert.True(sensor.Lost);
            Assert.False(sensor.MagneticInterference || sensor.GyroOverflow || sensor.AccelOverflow || sensor.MagOverflow);
            sensor.CommandBitSet(SensorHubFrameMCU.LOST_BIT, 0);
            Assert.False(sensor.Lost);
        }

        [Fact]
        public void HubFramesCopyIndependentlyAndBlend()
        {
            var a = new SensorHubFrame { sensors = new[] { new SensorHubFrameMCU { quaternion = Quaternion.Identity } }, TimeStamp = new TimeLong(10.0) };
            var b = new SensorHubFrame { sensors = new[] { new SensorHubFrameMCU { quaternion = Quaternion.CreateFromAxisAngle(Vector3.UnitY, 1f), position = Vector3.One } }, TimeStamp = new TimeLong(14.0) };

            var copy = SensorHubFrame.CopyFrom(a);
            copy.sensors[0].addr = 9;
            Assert.Equal(0, a.sensors[0].addr);

            SensorHubFrame.Lerp(a, b, 0.25);
            Assert.Equal(11.0, a.TimeStamp.GetSecondsDouble(), 6);
            Assert.Equal(1f, a.sensors[0].quaternion.Length(), 4);
            Assert.Equal(new Vector3(0.25f), a.sensors[0].position);
        }

        [Fact]
        public void FaceShapesByNameLandInTheWireSlots()
        {
            var frame = new FaceFrame();
            frame.SetShapeValueByName("jawOpen", 0.5f);
            frame.SetShapeValueByName("EyeLookOutL", 0.25f);

            var dto = FaceFrameDTO.CreateDTO(frame);
            Assert.Equal((0.5f, 0.25f), (dto.jawOpen, dto.eyeLookOutLeft));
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

            input.boneAttached = "Jaw";
            Assert.False(input.UpdateBoneAttached());
        }
    }
}
