/*
 * MessagePack struct holding a weights array and an indices array; nothing ties their lengths
 * together.
 */
using MessagePack;

namespace EntityTypes.Bones
{
	[MessagePackObject]
	public struct BoneWeight1
	{
		[Key("weights")] public float[] weights;
		[Key("indices")] public int[] indices;
	}
}
