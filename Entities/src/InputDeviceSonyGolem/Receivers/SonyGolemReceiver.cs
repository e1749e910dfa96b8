/*
 * Receives raw packets from an IDataTransport and turns each one into a SkeletalInputFrame raised
 * through onDataProcessed. Packets that SonyMotionFormat recognizes are decoded as either a
 * skeleton definition or a data frame; anything else is parsed as a "<p>"-separated ASCII message.
 * Frames are tagged with the port as their UserProductID. Repeated data frame numbers are dropped,
 * while definitions are always passed on.
 */
using Entities.Connection.DataTransport;
using Entities.Connection.Receivers;
using EntityTypes.LiveInputFrames;
using Sony.SMF;
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Serilog;

namespace InputDeviceSonyGolem.Receivers
{
    public class SonyGolemReceiver : DataReceiver,
        IDataTransportProcessor<SkeletalInputFrame>
    {
        private readonly ILogger logger;

        public const int DEFAULT_PORT = 12351;
        public const string DEFAULT_DEVICE_NAME = "mocopi";

        public event EventHandler<DataTransportResult<SkeletalInputFrame>> onDataProcessed;

        /// <summary>
        /// Set only in the constructor. Frames are labelled with port, not with this value.
        /// </summary>
        public string userDeviceID { get; private set; } = DEFAULT_DEVICE_NAME;//mocopiの名前
        public int port { get; private set; } = DEFAULT_PORT;//ポート番号

        /// <summary>
        /// Starts at -1 so that a first data frame numbered 0 is not taken for a repeat.
        /// </summary>
        private int lastFrameNumber = -1;

        private readonly object _lockObj = new object();

        public SonyGolemReceiver(IDataTransport transport, ILogger logger, int port, string userDeviceID = DEFAULT_DEVICE_NAME)
            : base(transport)     
        {
            this.logger = logger.ForContext<SonyGolemReceiver>();
            this.userDeviceID = userDeviceID;
            this.port = port;
        }

        protected override void OnDataReceived(DataTransportResult data)
        {
            // Base handling always runs, but parsing is skipped when nothing subscribes to
            // onDataProcessed.
            base.OnDataReceived(data);

            if (onDataProcessed is null) return;

            // Because UserProductID carries the port, receivers on different ports produce
            // differently named roots in the frame buffer.
            var frame = new SkeletalInputFrame()
            {
                UserProductID = port.ToString(),
            };
            //------------------------------------------
            if(SonyMotionFormat.IsSmfBytes(data.data.Length, data.data))
            {
                if(SonyMotionFormat.IsSkeletonDefinitionBytes(data.data.Length, data.data))
                {
                    frame.SetDefinitionFlag(true);
                    frame.TimeStamp = EntityTypes.TimeLong.zero;

                    SonyMotionFormat.ConvertBytesToSkeletonDefinition(data.data.Length, data.data, ref frame);
                }
                else
                {
                    frame.SetDefinitionFlag(false);
                    SonyMotionFormat.ConvertBytesToFrameData(data.data.Length, data.data, ref frame);
                }
            }
            else
            {
                HandleOldAsciiFormat(data.data, frame);
            }


            // Only data frames are deduplicated: one with the same number as the previously
            // forwarded frame is dropped. A definition is forwarded even when repeated.
            // lastFrameNumber is set after the handlers run, so it also records definition frame
            // numbers.
            if (!frame.isDefinition && lastFrameNumber == frame.frameNumber) return;

            onDataProcessed?.Invoke(this, new DataTransportResult<SkeletalInputFrame>(frame, data.endPoint));

            lastFrameNumber = frame.frameNumber;
        }

        #region OldAsciiFormat

        /// <summary>
        /// Decodes the packet as ASCII and splits on "&lt;p&gt;", which has no regex metacharacters
        /// and so matches literally. Element 0 is the message kind and the rest are its fields.
        /// Unrecognized kinds leave the frame untouched.
        /// </summary>
        private void HandleOldAsciiFormat(byte[] bytes, SkeletalInputFrame frame)
        {
            string srcString = Encoding.ASCII.GetString(bytes);
            var splitString = Regex.Split(srcString, "<p>");

            string kind = splitString[0];
            switch(kind)
            {
                case "/Golem/SkeletonDefinition":
                    // Each handler runs under _lockObj, and the data handler also advances
                    // oldAsciiFrameNumber inside that lock.
                    lock(_lockObj)
                    {
                        SetOldAsciiSkeletonDefinition(splitString, frame);
                    }
                    break;
                case "/Golem/SkeletonData":
                    lock(_lockObj)
                    {
                        SetOldAsciiSkeletonData(splitString, frame);
                    }
                    break;
                case "/Golem/state":
                    lock (_lockObj)
                    {
                        SetOldAsciiSdkState(splitString);
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Expects the kind followed by 27 '|'-separated bone blocks, 28 elements in all. In each
        /// block, field 0 is the id, 1 the parent id, 3 to 5 the position and 6 to 9 the quaternion
        /// x, y, z, w. Values go into local arrays and are copied to the frame only after all 27
        /// parse, so a short block or a bad number leaves the frame as it was.
        /// </summary>
        private void SetOldAsciiSkeletonDefinition(string[] block, SkeletalInputFrame frame)
        {
            if (block.Length < 28) return;

            int[]   id          = new int[27];
            int[]   parentId    = new int[27];
            float[] quaternion0 = new float[27];
            float[] quaternion1 = new float[27];
            float[] quaternion2 = new float[27];
            float[] quaternion3 = new float[27];
            float[] position0   = new float[27];
            float[] position1   = new float[27];
            float[] position2   = new float[27];
            
            try
            {
                for (int i = 0; i < 27; i++)
                {
                    var boneDefinition = block[i + 1].Split('|');
                    if (boneDefinition.Length < 10)
                    {
                        //error
                        return;
                    }
                    id[i]          = Convert.ToInt32(boneDefinition[0], CultureInfo.InvariantCulture);
                    parentId[i]    = Convert.ToInt32(boneDefinition[1], CultureInfo.InvariantCulture);
                    position0[i]   = Convert.ToSingle(boneDefinition[3], CultureInfo.InvariantCulture);
                    position1[i]   = Convert.ToSingle(boneDefinition[4], CultureInfo.InvariantCulture);
                    position2[i]   = Convert.ToSingle(boneDefinition[5], CultureInfo.InvariantCulture);
                    quaternion0[i] = Convert.ToSingle(boneDefinition[6], CultureInfo.InvariantCulture);
                    quaternion1[i] = Convert.ToSingle(boneDefinition[7], CultureInfo.InvariantCulture);
                    quaternion2[i] = Convert.ToSingle(boneDefinition[8], CultureInfo.InvariantCulture);
                    quaternion3[i] = Convert.ToSingle(boneDefinition[9], CultureInfo.InvariantCulture);
                }
            }
            catch (FormatException)
            {
                return;
            }
            catch (OverflowException)
            {
                return;
            }

            frame.SetDefinitionFlag(true);
            frame.frameNumber = 0;//defenition
            frame.jointIds        = id;
            frame.parentJointIds  = parentId;
            frame.positionsX      = position0;
            frame.positionsY      = position1;
            frame.positionsZ      = position2;
            frame.rotationsX      = quaternion0;
            frame.rotationsY      = quaternion1;
            frame.rotationsZ      = quaternion2;
            frame.rotationsW      = quaternion3;
        }

        /// <summary>
        /// Counts ASCII data frames that parsed successfully, and its value becomes their frame
        /// number, so the first one is 0.
        /// </summary>
        private int oldAsciiFrameNumber = 0;

        /// <summary>
        /// Reads only block[1], split on '|'. It needs at least 37 leading fields, 7 per bone for
        /// 27 bones and 6 trailing ones: 37 + 189 + 6 = 232. Bone i starts at field 37 + 7 × i, so
        /// bone 1 starts at field 44 with three position values followed by the quaternion x, y, z,
        /// w.
        /// </summary>
        private void SetOldAsciiSkeletonData(string[] block, SkeletalInputFrame frame)
        {
            var bodydef = block[1].Split('|');
            if (bodydef.Length < 37 + 7 * 27 + 6) return;

            int offset = 37;

            int[] id = new int[27];
            //bone position
            float[] position0 = new float[27];
            float[] position1 = new float[27];
            float[] position2 = new float[27];
            //bone rotation
            float[] quaternion0 = new float[27];
            float[] quaternion1 = new float[27];
            float[] quaternion2 = new float[27];
            float[] quaternion3 = new float[27];

            try
            {
                for (int i = 0; i < 27; i++)
                {
                    // IDs are the bone index 0 to 26, matching the keys of the bone tables. No
                    // parent IDs are set, so the updater gives every joint parentId -1.
                    id[i] = i;
                    //bone position
                    position0[i] = Convert.ToSingle(bodydef[offset], CultureInfo.InvariantCulture);
                    position1[i] = Convert.ToSingle(bodydef[offset + 1], CultureInfo.InvariantCulture);
                    position2[i] = Convert.ToSingle(bodydef[offset + 2], CultureInfo.InvariantCulture);
                    //bone rotation
                    quaternion0[i] = Convert.ToSingle(bodydef[offset + 3], CultureInfo.InvariantCulture);
                    quaternion1[i] = Convert.ToSingle(bodydef[offset + 4], CultureInfo.InvariantCulture);
                    quaternion2[i] = Convert.ToSingle(bodydef[offset + 5], CultureInfo.InvariantCulture);
                    quaternion3[i] = Convert.ToSingle(bodydef[offset + 6], CultureInfo.InvariantCulture);

                    offset += 7;
                }
            }
            catch (FormatException)
            {
                return;
            }
            catch (OverflowException)
            {
                return;
            }

            offset += 6;

            frame.SetDefinitionFlag(false);
            // The counter advances only after a successful parse, so rejected packets do not use
            // up frame numbers.
            frame.frameNumber = oldAsciiFrameNumber;
            oldAsciiFrameNumber++;

            // The timestamp is set from the frame number rather than read from the message.
            frame.TimeStamp.SetFrame(frame.frameNumber);

            frame.jointIds = id;

            frame.positionsX = position0;
            frame.positionsY = position1;
            frame.positionsZ = position2;
            frame.rotationsX = quaternion0;
            frame.rotationsY = quaternion1;
            frame.rotationsZ = quaternion2;
            frame.rotationsW = quaternion3;
        }

        private void SetOldAsciiSdkState(string[] block)
        {
            if (block.Length < 7) return;
        }

        #endregion
    }
}
