/*
 * Checks rules that entity, animation and live input code keeps at its edges. These cover the suit
 * decoder on unknown addresses and malformed packets, and the world refusing frames and property
 * changes it cannot place. They also cover animatable path round trips, curve evaluation and
 * filters outside their usual range, constraints, rotation limits, actor calibration and a suit's
 * magnetometer mean. Live packets come from LiveInputTests.HubPacket, so the header byte edits
 * here index into that layout. Constrain builds the layer and component reference that each
 * constraint test executes against.
 */
using System;
using System.Numerics;
using Entities;
using Entities.Animation;
using Entities.Animation.AnimatablePaths;
using Entities.Animation.Constraints;
using Entities.Animation.Layers;
using Entities.Animation.AnimXCurves;
using Entities.Animation.AnimXCurves.Filtering;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Components.Physics;
using Entities.Connection;
using Entities.ExposedDetails;
using Entities.JalvorixCaptureTools.SensorHub.Smartglove;
using Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro;
using Entities.Persistence;
using Entities.Pipeline;
using EntityTypes;
using EntityTypes.Animation;
using Xunit;

namespace Program.Tests.EntitiesCore
{
    public class RuleTests
    {
        [Fact]
        public void SuitDecoderSkipsUnknownSensorsAndRefusesBadPackets()
        {
            var decoder = new SmartsuitProFrameDeserializer();
            // Records at addresses 250 and 96 both carry Turn. Exactly one slot ends up populated:
            // the 96 record is decoded and the 250 record is skipped.
            var frame = decoder.DeserializeBytes(LiveInputTests.HubPacket("S001", 0, 10, (250, LiveInputTests.Turn), (96, LiveInputTests.Turn)));
            Assert.Equal(LiveInputTests.Turn, frame.sensors[SmartsuitMCUSensorTypeHelper.GetIndexOfAddr(96)].quaternion);
            Assert.Single(Array.FindAll(frame.sensors, s => s.isPopulatedByHubFrame));

            var wrongHeader = LiveInputTests.HubPacket("S002", 0, 10, (64, LiveInputTests.Turn));
            // Byte 0 is the low byte of the little-endian id field, so this turns id 1 into 2. The
            // decoder must then leave UserProductID null.
            wrongHeader[0] = 2;
            Assert.Null(decoder.DeserializeBytes(wrongHeader).UserProductID);
            // Twenty bytes cannot hold the 36-byte header, and the resulting frame must have no
            // sensors array.
            Assert.Null(decoder.DeserializeBytes(new byte[20]).sensors);

            var bodyModel = LiveInputTests.HubPacket("S003", 0, 10);
            // A packet with no records has byte 16, the low byte of the second zero header field,
            // set to 0x10. The decoder must throw instead of returning a frame.
            bodyModel[16] = 0x10;
            Assert.ThrowsAny<Exception>(() => decoder.DeserializeBytes(bodyModel));
        }

        [Fact]
        public void WorldRefusesFramesWithoutDeviceOrOfAnotherKind()
        {
            var world = LiveInputTests.LiveWorld();
            // The empty product id is padded to four '\0' characters, and the world must refuse
            // this frame.
            var anonymous = new SmartsuitProFrameDeserializer().DeserializeBytes(LiveInputTests.HubPacket("", 0, 10, (64, LiveInputTests.Turn)));
            Assert.False(world.TrySyncLiveInputHubFrame(ref anonymous));

            var suit = new SmartsuitProFrameDeserializer().DeserializeBytes(LiveInputTests.HubPacket("D001", 0, 10, (64, LiveInputTests.Turn)));
            Assert.True(world.TrySyncLiveInputHubFrame(ref suit));
            // This is the same id D001 as the accepted suit, but sent as a glove frame, and the
            // world must refuse it.
            var glove = new SmartgloveFrameDeserializer().DeserializeBytes(LiveInputTests.HubPacket("D001", 1, 20, (3, LiveInputTests.Turn)));
            Assert.False(world.TrySyncLiveInputHubFrame(ref glove));
        }

        [Fact]
        public void AnimatablePathsResolveToComponentsOnTheirOwnEntityAndBelow()
        {
            Entity root = EntityFactory.LoadNewtonWorld().RootEntities[0];
            var animatable = root.GetComponent<AnimatableComponent>();
            var hand = root.GetComponent<HumanoidComponent>().GetBoneEntity(HumanBodyBone.LeftHand).transform;

            // Building a path for a component and resolving it must return the very same instance,
            // both for a bone below the root and for the root's own transform.
            Assert.Same(hand, animatable.ResolvePathForComponent(animatable.GetPathForComponent(hand)));
            Assert.Same(root.transform, animatable.ResolvePathForComponent(animatable.GetPathForComponent(root.transform)));
            // A property path for localPosition, turned into a string, must also resolve.
            var position = animatable.ResolvePath(animatable.GetPathForPropertyInComponent(hand, nameof(TransformComponent.localPosition)).ToString());
            Assert.NotNull(position);
        }

        [Fact]
        public void CurvesHoldEndValuesOutsideTheirKeysAndFiltersLeaveShortCurvesAndZeroSteps()
        {
            var curve = new FloatCurve(0, CurveKeyType.FULL);
            curve.AddKey(new TimeLong(1.0), 2f);
            curve.AddKey(new TimeLong(2.0), 4f);
            // With keys of 2 at 1 s and 4 at 2 s, the curve holds 2 before the first key and 4
            // after the last, and at a key it returns that key's value.
            Assert.Equal((2f, 4f, 2f), (curve.Evaluate(new TimeLong(0.0)), curve.Evaluate(new TimeLong(5.0)), curve.Evaluate(new TimeLong(1.0))));

            // With feather 2, the smoothing filter must report no change on a curve of only two
            // keys, and the second key keeps its value of 4.
            Assert.False(new SmoothFCurveFilter { feather = 2 }.Filter(curve));
            Assert.Equal(4f, curve.GetKeyValue(1));

            // The first sample passes through unchanged as 5. A second sample with a zero time
            // step leaves the output at 5 rather than jumping to 9.
            var euro = new OneEuroFilter(1f, 0f);
            Assert.Equal(5f, euro.Filter(5f, 0.01f));
            Assert.Equal(5f, euro.Filter(9f, 0f));
        }

        [Fact]
        public void ChangesToUnknownTargetsAreRefused()
        {
            World world = EntityFactory.LoadNewtonWorld();
            var transform = world.RootEntities[0].GetComponent<TransformComponent>();
            // One path names a member the transform does not have. The other uses a fresh Guid, so
            // no component can match. ApplyChange must return false for both.
            string missingMember = ExposedDetailsPath(transform, "noSuchMember");
            Assert.False(world.ApplyChange(new SerializedPropertyChange(missingMember, 1f)));
            string missingComponent = SerializedPropertyChange.BuildPath(SerializedPropertyChange.ENTITY_COMPONENT_PROPERTY_PREFIX, Guid.NewGuid().ToString(), "localPosition");
            Assert.False(world.ApplyChange(new SerializedPropertyChange(missingComponent, Vector3.One)));
        }

        private static string ExposedDetailsPath(EntityComponent component, string member) =>
            ExposedPropertyFactory.BuildUniquePropertyTargetPath(component, member);

        private static BaseAnimatableReference[] Constrain(BaseConstraint constraint, Func<HumanoidComponent, TransformComponent> bone, out TransformComponent transform)
        {
            // Each call loads a fresh Newton world, so constraint tests share no state.
            var newton = EntityFactory.LoadNewtonWorld().RootEntities[0].GetComponent<NewtonComponent>();
            var layer = new TimeActionInstanceLayer("Body");
            layer.SetMainTarget(newton.animatableComponent);
            // The layer's key for its main target is read after SetMainTarget and handed to the
            // constraint together with the chosen bone's path.
            layer.TryGetKeyForAnimatable(newton.animatableComponent, out string key);
            transform = bone(newton.humanoidComponent);
            constraint.SetComponentReference(newton.animatableComponent.GetPathForComponent(transform), key);
            // ToArray returns a separate array of the layer's animatables, which is passed to
            // Execute.
            return layer.animatables.ToArray();
        }

        [Fact]
        public void ACollisionConstraintOnALeafJointGivesItACapsuleOnTheJoint()
        {
            var collision = new CollisionConstraint();
            var animatables = Constrain(collision, humanoid =>
            {
                var joint = humanoid.GetBoneEntity(HumanBodyBone.HEAD).transform;
                // Follows first children down from the head until a joint has none, which yields a
                // leaf joint.
                while (joint.childCount > 0)
                    joint = joint.GetChild(0);
                return joint;
            }, out var leaf);
            collision.Execute(animatables);
            // After Execute, the leaf joint must carry a CapsuleColliderComponent whose Height is
            // 0.
            Assert.Equal(0f, leaf.entity.GetComponent<CapsuleColliderComponent>().Height);
        }

        [Fact]
        public void AnInactiveSmoothLiveConstraintLeavesTheTransformAlone()
        {
            var smooth = new SmoothLiveConstraint();
            var animatables = Constrain(smooth, humanoid => humanoid.GetBoneEntity(HumanBodyBone.HEAD).transform, out var head);
            // The constraint runs once while active, then the head is turned 0.05 rad about Y.
            smooth.Execute(animatables);
            var turned = Quaternion.CreateFromAxisAngle(Vector3.UnitY, 0.05f) * head.localRotation;
            head.SetLocalRotation(turned);
            smooth.isConstraintActive = false;
            // With isConstraintActive false, Execute must leave the turned rotation exactly as it
            // was set.
            smooth.Execute(animatables);
            Assert.Equal(turned, head.localRotation);
        }

        [Fact]
        public void ArrayTargetPathsStartWithTheirEntities()
        {
            var entities = new[] { EntityFactory.LoadNewtonWorld().RootEntities[0] };
            string path = AnimatableAnimationTargetPath.BuildPathForArrayTarget(entities, typeof(TransformComponent), "points").ToString();
            // The array target path must begin with the plain component path for the same entities
            // and component type.
            Assert.StartsWith(AnimatablePath.BuildPathForComponent(entities, typeof(TransformComponent)), path);
        }

        [Fact]
        public void RotationLimitClampsAHalfTurn()
        {
            var limit = new Entities.Components.Limits.RotationLimitComponent();
            var settings = limit.RotationLimitDataContainer;
            // Only the Y axis is limited, to the range -90..90 degrees.
            settings.isRotationLimitEnabled = settings.isYRotationLimitEnabled = true;
            (settings.minRotation, settings.maxRotation) = (new Vector3(0, -90, 0), new Vector3(0, 90, 0));
            // (0, 1, 0, 0) is a half turn, 180° about Y, which must be clamped to 90°. A dot
            // product above 0.9999 also requires the same sign as the +90° quaternion.
            var limited = limit.RotationLimit(new Quaternion(0, 1, 0, 0));
            Assert.True(Quaternion.Dot(Quaternion.CreateFromAxisAngle(Vector3.UnitY, MathF.PI / 2), limited) > 0.9999f);
        }

        [Fact]
        public void ActorsCalibrateSideBySideOnTheFloor()
        {
            var world = new World();
            var actors = new[] { EntityFactory.CreateEntityWithActorProfile(), EntityFactory.CreateEntityWithActorProfile() };
            foreach (var actor in actors)
                world.AddEntityAsRoot(actor);
            // Both actors are added to the world before either one calibrates. They must end side
            // by side at X -0.5 and 0.5, with Y 0 and Z -2.
            foreach (var actor in actors)
            {
                actor.GetComponent<NewtonComponent>().SetCalibrationPosition();
                actor.GetComponent<NewtonComponent>().SetCalibrationState(true);
            }
            Assert.Equal(new Vector3(-0.5f, 0, -2), actors[0].transform.position);
            Assert.Equal(new Vector3(0.5f, 0, -2), actors[1].transform.position);
        }

        [Fact]
        public void ASuitWithEverySensorOfflineHasAZeroMagnetometerMean()
        {
            var world = LiveInputTests.LiveWorld();
            // A suit frame with a single sensor at address 64 creates the device, and
            // OnDeserialize is called on its component before the checks.
            var frame = new SmartsuitProFrameDeserializer().DeserializeBytes(LiveInputTests.HubPacket("D001", 0, 10, (64, LiveInputTests.Turn)));
            Assert.True(world.TrySyncLiveInputHubFrame(ref frame));
            world.PlaybackAtTime(new TimeLong(1.0));
            var suit = world.GetLiveActionByDeviceID("D001").GetSyncedLiveEntity().GetComponent<Entities.Components.LiveInput.SmartsuitProComponent>();
            suit.OnDeserialize();
            Assert.NotEmpty(suit.GetAllMCUComponents());
            // The component has MCU components, yet its world magnetometer mean must come out as
            // zero.
            Assert.Equal(Vector3.Zero, suit.WorldMagnetometerMean);
        }
    }
}
