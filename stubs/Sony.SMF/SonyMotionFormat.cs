// Stand-in for the mocopi motion format library (Sony.SMF): the real wire format is not available
// here, so this plain stand-in reads a simple layout of its own, little-endian:
//   definition: "SMFD", int32 count, count x (int32 id, int32 parentId, 3 x float position, 4 x float rotation xyzw)
//   motion:     "SMFF", int32 frameNumber, double timeSeconds, int32 count, count x (int32 id, 3 x float position, 4 x float rotation xyzw)
using System;
using System.IO;
using System.Text;
using EntityTypes;
using EntityTypes.LiveInputFrames;

namespace Sony.SMF
{
    public static class SonyMotionFormat
    {
        private const int HEADER_LENGTH = 4;
        private static readonly byte[] s_magic = Encoding.ASCII.GetBytes("SMF");
        private const byte DEFINITION_KIND = (byte)'D';
        private const byte FRAME_KIND = (byte)'F';

        public static bool IsSmfBytes(int length, byte[] data)
        {
            if (data == null || length < HEADER_LENGTH || data.Length < length) return false;
            return data[0] == s_magic[0] && data[1] == s_magic[1] && data[2] == s_magic[2]
                && (data[3] == DEFINITION_KIND || data[3] == FRAME_KIND);
        }

        public static bool IsSkeletonDefinitionBytes(int length, byte[] data)
        {
            return IsSmfBytes(length, data) && data[3] == DEFINITION_KIND;
        }

        public static void ConvertBytesToSkeletonDefinition(int length, byte[] data, ref SkeletalInputFrame frame)
        {
            using var reader = new BinaryReader(new MemoryStream(data, HEADER_LENGTH, length - HEADER_LENGTH));
            int count = reader.ReadInt32();
            Allocate(frame, count, true);
            for (int i = 0; i < count; i++)
            {
                frame.jointIds[i] = reader.ReadInt32();
                frame.parentJointIds[i] = reader.ReadInt32();
                ReadPose(reader, frame, i);
            }
            frame.frameNumber = 0;
        }

        public static void ConvertBytesToFrameData(int length, byte[] data, ref SkeletalInputFrame frame)
        {
            using var reader = new BinaryReader(new MemoryStream(data, HEADER_LENGTH, length - HEADER_LENGTH));
            frame.frameNumber = reader.ReadInt32();
            frame.TimeStamp = new TimeLong(reader.ReadDouble());
            int count = reader.ReadInt32();
            Allocate(frame, count, false);
            for (int i = 0; i < count; i++)
            {
                frame.jointIds[i] = reader.ReadInt32();
                ReadPose(reader, frame, i);
            }
        }

        private static void Allocate(SkeletalInputFrame frame, int count, bool withParents)
        {
            if (count < 0) throw new InvalidDataException($"Invalid bone count {count}");
            frame.jointIds = new int[count];
            frame.parentJointIds = withParents ? new int[count] : null;
            frame.positionsX = new float[count];
            frame.positionsY = new float[count];
            frame.positionsZ = new float[count];
            frame.rotationsX = new float[count];
            frame.rotationsY = new float[count];
            frame.rotationsZ = new float[count];
            frame.rotationsW = new float[count];
        }

        private static void ReadPose(BinaryReader reader, SkeletalInputFrame frame, int i)
        {
            frame.positionsX[i] = reader.ReadSingle();
            frame.positionsY[i] = reader.ReadSingle();
            frame.positionsZ[i] = reader.ReadSingle();
            frame.rotationsX[i] = reader.ReadSingle();
            frame.rotationsY[i] = reader.ReadSingle();
            frame.rotationsZ[i] = reader.ReadSingle();
            frame.rotationsW[i] = reader.ReadSingle();
        }
    }
}
