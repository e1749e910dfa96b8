/*
 * Tests for live capture input. Byte packets built by HubPacket are decoded into sensor-hub frames
 * and pushed into a World through its TrySync calls. The results are then either recorded into an
 * animation clip or checked on the entities the world creates for each device. LiveWorld wires the
 * world's onLiveInput event so new device entities and live actions join the world, and every
 * world-based test here relies on that. The recording tests follow a set order: frames are synced
 * and played back, then the device's entity is looked up and paired with an actor, and only after
 * that does recording start. The last test drives the skeletal frame buffer directly, with no
 * world.
 */
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Threading.Tasks;
using Entities;
using Entities.Animation;
using Entities.Components;
using Entities.Components.LiveInput;
using Entities.Connection.Receivers;
using Entities.JalvorixCaptureTools.SensorHub.Smartglove;
using Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro;
using Entities.Persistence;
using Entities.Pipeline;
using EntityTypes;
using EntityTypes.Animation;
using EntityTypes.LiveInputFrames;
using EntitiesUserFunctions.Commands.LiveInputPairing;
using InputDeviceSonyGolem.CaptureTools;
using Xunit;

namespace Program.Tests.EntitiesCore
{
    public class LiveInputTests
    {
        /// <summary>A sensor-hub packet: 36-byte header (id 1, records offset, product id, hub fields, time in ms), then 60-byte records.</summary>
        internal static byte[] HubPacket(string productId, uint hubStatus, uint timeMs, params (byte addr, Quaternion q)[] sensors)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // Field offsets, little-endian as BinaryWriter writes them: 0 the id 1, 4 the records
            // offset 36, 8 the product id, 12 and 16 zeros, 20 hubStatus, 24 a fixed 7, 28 the
            // records' byte length, 32 the time in ms. That makes 36 bytes in all when the id is
            // four ASCII characters.
            w.Write(1u); w.Write(36u);
            // PadRight pads to four characters but never cuts, so an id longer than four would
            // lengthen the header past 36 bytes and shift every later field. An empty id becomes
            // four '\0' characters, which is the anonymous case in RuleTests.
            w.Write(productId.PadRight(4, '\0').ToCharArray());
            // The records length is the sensor count × 60, e.g. 7 × 60 = 420 for the seven sensors
            // that Glove sends.
            w.Write(0u); w.Write(0u); w.Write(hubStatus); w.Write(7u); w.Write((uint)(sensors.Length * 60)); w.Write(timeMs);
            foreach (var (addr, q) in sensors)
            {
                // Each record is 60 bytes: the address (4), three floats (12), the quaternion
                // written W first and then X, Y, Z (16), six floats (24) and a trailing uint (4).
                w.Write((uint)addr);
                w.Write(0f); w.Write(0f); w.Write(9.8f);
                w.Write(q.W); w.Write(q.X); w.Write(q.Y); w.Write(q.Z);
                for (int i = 0; i < 6; i++) w.Write(0.5f);
                w.Write(0u);
            }
            return ms.ToArray();
        }

        /// <summary>
        /// Turn is 0.5 rad about Y, which differs from identity, so a decoded sensor can be told
        /// apart from an untouched one.
        /// </summary>
        internal static readonly Quaternion Turn = Quaternion.CreateFromAxisAngle(Vector3.UnitY, 0.5f);

        /// <summary>A world that takes in what its live input brings, as the studio scene does.</summary>
        internal static World LiveWorld()
        {
            var world = new World();
            // The handler adds the device's entity and its live action to the world, and calls
            // e.Set() only after both are added.
            world.onLiveInput += (_, e) => { world.AddEntityAsRoot(e.liveInputEntity); world.AddLiveAction(e.liveInputAction); e.Set(); };
            return world;
        }

        private static SensorHubFrame Glove(uint timeMs, float angle, string id = "G001")
        {
            // Addresses 0 to 6 all get the same rotation about X, so one angle bends every glove
            // sensor alike. hubStatus 1 is the value these tests use for glove packets.
            var sensors = new (byte, Quaternion)[7];
            for (byte i = 0; i < 7; i++) sensors[i] = (i, Quaternion.CreateFromAxisAngle(Vector3.UnitX, angle));
            return new SmartgloveFrameDeserializer().DeserializeBytes(HubPacket(id, 1, timeMs, sensors));
        }

        [Fact]
        public async Task RecordedLiveFramesPlayBackThroughClipLayers()
        {
            var world = LiveWorld();
            // Frames at 980 and 990 ms, each followed by a playback, come before the glove's
            // entity is looked up and paired with the actor.
            for (uint i = 0; i < 2; i++)
            {
                var first = Glove(980 + i * 10, 0f);
                world.TrySyncLiveInputHubFrame(ref first);
                world.PlaybackAtTime(new TimeLong(1.0));
            }

            Entity actor = EntityFactory.CreateEntityWithActorProfile();
            world.AddEntityAsRoot(actor);
            world.AddLiveClip(new LiveActorClip(actor.GetComponent<NewtonComponent>()) { name = "Live Clip (Actor)" });
            var glove = world.GetLiveActionByDeviceID("G001").GetSyncedLiveEntity().GetComponent<SmartglovesComponent>();
            Assert.True(new PairNewtonWithSmartglovesCommand(world, actor.GetComponent<NewtonComponent>(), glove).Do());
            // The glove keeps sending while the actor is set up: the recording's base is its last
            // frame before the start, however long the setup took.
            var last = Glove(1000, 0f);
            world.TrySyncLiveInputHubFrame(ref last);
            world.PlaybackAtTime(new TimeLong(1.0));

            Assert.True(await world.StartRecording(TimeLong.zero, "Take"));
            // Frame i arrives at 1000 + 10i ms with an angle of 0.02i rad. Relative to the 1000 ms
            // base, frame 10 sits at 0.1 s with 0.2 rad and frame 40 at 0.4 s with 0.8 rad. Frame
            // 50 lands at 0.5 s, the time passed to StopRecording.
            for (uint i = 1; i <= 50; i++)
            {
                var frame = Glove(1000 + i * 10, i * 0.02f);
                world.TrySyncLiveInputHubFrame(ref frame);
                await Task.Delay(5); // frames arrive spread over time, as from a device
            }
            var clip = (AnimationClip)await world.StopRecording(new TimeLong(0.5));
            Assert.Same(clip, world.activeClip);
            // The stopped recording must become the active clip, with two layers, the second of
            // which carries the recorded curves.
            Assert.Equal(2, clip.GetLayers().Count);
            Assert.True(clip.GetLayers()[1].action.curveCount > 0);

            var finger = actor.GetComponent<HumanoidComponent>().GetBoneEntity(HumanBodyBone.LeftIndexProximal).transform;
            // Playing 0.1 s, then 0.4 s, then 0.1 s again checks two things: the recorded rotation
            // changes over time, and returning to a time restores exactly the same pose.
            world.PlaybackAtTime(new TimeLong(0.1));
            var early = finger.localRotation;
            world.PlaybackAtTime(new TimeLong(0.4));
            Assert.NotEqual(early, finger.localRotation);
            world.PlaybackAtTime(new TimeLong(0.1));
            Assert.Equal(early, finger.localRotation);
        }

        [Fact]
        public async Task AnIdleGloveDoesNotHoldBackTheGloveThatSharesItsRecorderThread()
        {
            // Six devices on the recorder's three threads, two on each: whichever thread the one
            // sending glove lands on, an idle glove shares it.
            var world = LiveWorld();
            var ids = new[] { "G001", "G002", "G003", "G004", "G005", "G006" };
            // Every glove sends one frame at the given time, followed by a single playback, so all
            // six devices are brought into the world together.
            void SendFromEachGlove(uint timeMs)
            {
                foreach (var id in ids)
                {
                    var frame = Glove(timeMs, 0f, id);
                    world.TrySyncLiveInputHubFrame(ref frame);
                }
                world.PlaybackAtTime(new TimeLong(1.0));
            }
            SendFromEachGlove(980);
            SendFromEachGlove(990);
            var fingers = new List<TransformComponent>();
            // Each glove is paired with its own actor. fingers keeps the actors' left index bones
            // in id order, so fingers[0] belongs to the actor paired with G001.
            foreach (var id in ids)
            {
                Entity actor = EntityFactory.CreateEntityWithActorProfile();
                world.AddEntityAsRoot(actor);
                world.AddLiveClip(new LiveActorClip(actor.GetComponent<NewtonComponent>()) { name = "Live Clip " + id });
                var glove = world.GetLiveActionByDeviceID(id).GetSyncedLiveEntity().GetComponent<SmartglovesComponent>();
                Assert.True(new PairNewtonWithSmartglovesCommand(world, actor.GetComponent<NewtonComponent>(), glove).Do());
                fingers.Add(actor.GetComponent<HumanoidComponent>().GetBoneEntity(HumanBodyBone.LeftIndexProximal).transform);
            }
            SendFromEachGlove(1000);

            Assert.True(await world.StartRecording(TimeLong.zero, "Take"));
            for (uint i = 1; i <= 50; i++)
            {
                var frame = Glove(1000 + i * 10, i * 0.02f); // the other gloves send nothing
                world.TrySyncLiveInputHubFrame(ref frame);
                await Task.Delay(5);
            }
            await world.StopRecording(new TimeLong(0.5));

            // Only G001 sends during the take, so its actor's finger must move between 0.1 and 0.4
            // s even though the glove sharing its thread stays silent.
            world.PlaybackAtTime(new TimeLong(0.1));
            var early = fingers[0].localRotation;
            world.PlaybackAtTime(new TimeLong(0.4));
            Assert.NotEqual(early, fingers[0].localRotation);
        }

        [Fact]
        public void FaceFramesDriveTheGhostFace()
        {
            var world = LiveWorld();
            // Three face frames at 1.00, 1.01 and 1.02 s are each played back at their own time,
            // with jawOpen held at 0.6.
            for (uint i = 0; i < 3; i++)
            {
                var frame = FaceFrameDTO.CreateFaceFrame(new FaceFrameDTO { UserProductID = "F001", TimeStamp = 1f + i * 0.01f, jawOpen = 0.6f, headRotation = Quaternion.Identity });
                Assert.True(world.TrySyncLiveInputFaceCaptureFrame(ref frame));
                world.PlaybackAtTime(new TimeLong(1.0 + i * 0.01));
            }
            // The face device must get a ghost Newton component whose first blend-shape set shows
            // jawOpen at 0.6, to two decimals.
            Assert.True(world.TryGetGhostNewtonComponent("F001", out var ghost));
            var face = ghost.faceMeshComponentReference.component.blendshapes[0];
            Assert.Equal(0.6f, face.FindChannelByName("jawOpen").deformValue, 2);
        }

        [Fact]
        public void SuitAndGloveFramesDecodeAndSyncIntoWorld()
        {
            // The suit packet has two records, address 64 with Turn and address 0 with identity,
            // and 1500 ms must decode to 1.5 s.
            var suit = new SmartsuitProFrameDeserializer().DeserializeBytes(HubPacket("S001", 0, 1500, (64, Turn), (0, Quaternion.Identity)));
            Assert.Equal(("S001", 1.5), (suit.UserProductID, suit.TimeStamp.GetSecondsDouble()));
            // Sensor slots are indexed by the helper's mapping from address, not by record order.
            // Slot 1 is asserted to be unpopulated.
            var head = suit.sensors[SmartsuitMCUSensorTypeHelper.GetIndexOfAddr(64)];
            Assert.True(head.isPopulatedByHubFrame);
            Assert.Equal(Turn, head.quaternion);
            Assert.False(suit.sensors[1].isPopulatedByHubFrame);

            // hubStatus 1 must decode as neither a suit nor a right glove, and the record with
            // address 3 must land in slot 0.
            var glove = new SmartgloveFrameDeserializer().DeserializeBytes(HubPacket("G001", 1, 1500, (3, Turn)));
            Assert.False(glove.isSmartsuit || glove.isSmartgloveRight);
            Assert.Equal(Turn, glove.sensors[0].quaternion);

            var world = LiveWorld();
            // Both frames must sync. After one playback at 1.5 s, each device has a live action,
            // and the suit's head MCU component holds the decoded Turn.
            Assert.True(world.TrySyncLiveInputHubFrame(ref suit));
            Assert.True(world.TrySyncLiveInputHubFrame(ref glove));
            world.PlaybackAtTime(new TimeLong(1.5));
            Assert.NotNull(world.GetLiveActionByDeviceID("G001"));
            var action = world.GetLiveActionByDeviceID("S001");
            Assert.NotNull(action);
            var component = action.GetSyncedLiveEntity().GetComponent<SmartsuitProComponent>();
            Assert.True(component.TryGetMCUComponentForSensorType(SmartsuitMCUSensorType.Head, out MCUSensorComponent mcu));
            Assert.Equal(Turn, mcu.quaternion);
        }

        [Fact]
        public void AReceivedWorldWithoutLiveInputIsRefused()
        {
            var world = LiveWorld();
            // Both an empty new World and a world holding only a cube must be refused.
            Assert.False(world.TrySyncLiveInputWorld(new World()));
            Assert.False(world.TrySyncLiveInputWorld(EntityFactory.CreateCubeWorld("Cube")));
        }

        [Fact]
        public void ATwistHalfATurnAwayIsUnwrappedAtOnce()
        {
            float previous = 0f, twist = 180f;
            // A previous angle of 0° and a twist of 180° sit exactly half a turn apart. Running
            // the call on a task with a 5 s Wait turns a call that does not return into a failed
            // assertion instead of a stalled run. The twist must come back unchanged as 180°.
            Assert.True(Task.Run(() => KinematicStatic.ContinuousAngleValue(ref previous, ref twist)).Wait(5000));
            Assert.Equal(180f, twist);
        }

        /// <summary>A mocopi frame of 27 joints, each a child of the one before; spine holds spineHeight.</summary>
        private static SkeletalInputFrame Mocopi(bool definition, int frameNumber, float spineHeight)
        {
            // TimeStamp is frameNumber × 0.02 s, e.g. 0.04 s for frame 2; definition frames use
            // frame 0.
            var frame = new SkeletalInputFrame { UserProductID = "M001", frameNumber = frameNumber, TimeStamp = new TimeLong(frameNumber * 0.02) };
            frame.SetDefinitionFlag(definition);
            frame.jointIds = new int[27];
            frame.parentJointIds = new int[27];
            frame.positionsX = new float[27]; frame.positionsY = new float[27]; frame.positionsZ = new float[27];
            frame.rotationsX = new float[27]; frame.rotationsY = new float[27]; frame.rotationsZ = new float[27]; frame.rotationsW = new float[27];
            for (int i = 0; i < 27; i++)
            {
                frame.jointIds[i] = i;
                // Each joint's parent is the joint before it, so joint 0 gets parent -1 and the 27
                // joints form a single chain.
                frame.parentJointIds[i] = i - 1;
                // Only joint 3 takes spineHeight. Every other joint has Y 0.1, and all joints get
                // an identity rotation.
                frame.positionsY[i] = i == 3 ? spineHeight : 0.1f;
                frame.rotationsW[i] = 1f;
            }
            return frame;
        }

        [Fact]
        public void ANewMocopiDefinitionRebuildsTheSkeleton()
        {
            var buffer = new SonyGolemFrameBuffer();
            var root = (Entity)null;
            // The loop makes two passes: a definition with spine height 0.1, then one with 0.3.
            // Each is followed by a motion frame whose joint 3 holds 0.1.
            foreach (var (spineHeight, frameNumber) in new[] { (0.1f, 1), (0.3f, 2) })
            {
                buffer.SetDefinitionFrame(Mocopi(true, 0, spineHeight));
                var motion = Mocopi(false, frameNumber, 0.1f);
                buffer.SetDeserializedFrameExchange(ref motion);
                // ??= creates the root only on the first pass, so the second definition must
                // rebuild the skeleton on that same root.
                root ??= buffer.CreateLiveInputRoot();
                Assert.True(buffer.UpdateLiveInputComponentAndFrame(root));
            }
            var spine = root.GetComponent<HumanoidComponent>().GetBoneEntity(HumanBodyBone.Spine);
            // 0.3 appears only in the second definition, so this result, to four decimals, shows
            // that the rebuilt skeleton took the new definition.
            Assert.Equal(0.3f, spine.transform.localPosition.Y, 4);
        }
    }
}
