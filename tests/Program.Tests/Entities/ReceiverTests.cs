/*
 * Sends datagrams over loopback to three kinds of receiver and checks what each decodes: a JSON
 * face frame inside a remote API message, a serialized world, and skeleton packets in a text form.
 * Receive does the shared work. It subscribes before listening so no result is missed, starts the
 * receiver on a free port and sends one datagram. It then waits at most five seconds and aborts
 * the receiver either way.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Entities.Connection.DataTransport;
using Entities.Connection.Receivers;
using Entities.Persistence;
using Entities.Persistence.Serializer;
using Entities.Pipeline;
using EntityTypes.LiveInputFrames;
using EntityTypes.RemoteAPI;
using InputDeviceSonyGolem.Receivers;
using InputDeviceSonyGolem.World;
using Xunit;
using static Program.Tests.Loopback;

namespace Program.Tests.EntitiesCore
{
    public class ReceiverTests
    {
        /// <summary>Starts the receiver on a free port, sends the datagram to 127.0.0.1 and waits for the processed result.</summary>
        private static async Task<T> Receive<T>(DataReceiver receiver, Action<Action<T>> subscribe, byte[] datagram)
        {
            var result = new TaskCompletionSource<T>();
            // TrySetResult, not SetResult, because handlers stay subscribed. When a receiver is
            // reused, the earlier handler fires on the later datagram too, and its task is already
            // complete.
            subscribe(v => result.TrySetResult(v));
            int port = FreePort();
            Assert.True(await receiver.StartListening(port));
            using (var sender = new UdpClient())
                await sender.SendAsync(datagram, datagram.Length, new IPEndPoint(IPAddress.Loopback, port));
            var done = await Task.WhenAny(result.Task, Task.Delay(5000));
            await receiver.Abort();
            // Fails the test when the 5000 ms delay wins, so a lost datagram can't hang it; after
            // this check, Result can't block.
            Assert.Same(result.Task, done);
            return result.Task.Result;
        }

        [Fact]
        public async Task ReceiversDecodeDatagramsFromLoopback()
        {
            var json = new NewtonsoftJsonSerializer();
            var dto = new FaceFrameDTO { UserProductID = "F001", TimeStamp = 1.5f, jawOpen = 0.75f, headRotation = System.Numerics.Quaternion.Identity };
            // The face frame is serialized twice: first as the message payload, then the whole
            // message as the datagram.
            var message = new RemoteApiMessage { payload = json.Serialize(dto) };
            var faceReceiver = new FaceCaptureReceiver(new UdpTransport());
            var face = await Receive<FaceFrame>(faceReceiver, set => faceReceiver.onDataProcessed += (_, r) => set(r.data), json.Serialize(message));
            Assert.Equal(("F001", 0.75f), (face.UserProductID, face.GetShapeValueByName("jawOpen")));

            World cube = EntityFactory.CreateCubeWorld("Cube");
            var worldReceiver = new EntityWorldReceiver(new HeaderLZ4MessagePackDataSerializer(), new UdpTransport());
            var world = await Receive<World>(worldReceiver, set => worldReceiver.onDataProcessed += (_, r) => set(r.data), WorldSerializer.Serialize(cube));
            Assert.Equal(cube.RootEntities.Select(e => e.name), world.RootEntities.Select(e => e.name));

            // A mocopi skeleton definition in the text form: 27 bones "id|parent|-|px|py|pz|qx|qy|qz|qw".
            var definition = "/Golem/SkeletonDefinition" + string.Concat(Enumerable.Range(0, 27).Select(i => $"<p>{i}|{i - 1}|0|0|{i * 0.1f}|0|0|0|0|1"));
            var plugin = new SonyGolemInputPlugin(null);
            plugin.SetWorld(new World());
            var mocopi = plugin.AddANewReceiver(SonyGolemReceiver.DEFAULT_PORT);
            // A "/Golem/state" packet has no joints: it is passed on, but not as motion.
            var state = await Receive<SkeletalInputFrame>(mocopi, set => mocopi.onDataProcessed += (_, r) => set(r.data), Encoding.ASCII.GetBytes("/Golem/state<p>1<p>1<p>1<p>1<p>1<p>1"));
            Assert.Null(state.jointIds);
            // The same receiver is started again after Abort. Bone i has parent i-1 and y position
            // i*0.1, so bone 26 has parent 25 and y 2.6, the values checked below.
            var skeleton = await Receive<SkeletalInputFrame>(mocopi, set => mocopi.onDataProcessed += (_, r) => set(r.data), Encoding.ASCII.GetBytes(definition));
            plugin.Dispose();
            Assert.True(skeleton.isDefinition);
            Assert.Equal(25, skeleton.parentJointIds[26]);
            Assert.Equal(2.6f, skeleton.positionsY[26], 4);
        }
    }
}
