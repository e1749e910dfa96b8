/*
 * Enums naming the kind of cart change and which library a search targets.
 */
namespace BeldaRel {
    public enum CartEventType {
        AddAsset,
        RemoveAsset,
        EmptyCart
    }
    
    public enum LibraryType {
        MotionLibrary,
        TeamLibrary
    }
}
