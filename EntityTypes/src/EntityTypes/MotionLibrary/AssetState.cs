/*
 * Asset states with aliases Available = InStore and Owned = Purchased; None is 3.
 */
namespace EntityTypes.MotionLibrary
{
	public enum AssetState
	{
				InStore = 0, 		InCart = 1, 		Purchased = 2,
		Available = InStore,
		Owned = Purchased,
		None = 3
	}
}
