/*
 * Entity subkinds numbered by declaration order, so SmartsuitPro = 5 and Unknown = 10.
 */
namespace EntityTypes.LiveInputFrames
{
	public enum EntitySubName
	{
				Debug_0,
				Debug_1,
				Debug_2,
				Debug_3,
				Debug_4,
				SmartsuitPro,
				Debug_6,
				Smartglove,
				CoilPro,
				HydraTracker,
				Unknown,
	}
}
