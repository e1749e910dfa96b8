/*
 * Custom property holding a bool; it is union tag 1 in BaseCustomProperty.
 */
using MessagePack;

namespace Entities.Animation.CustomProperties
{
    [MessagePackObject]
    public class BoolCustomProperty : TypedCustomProperty<bool>
    {
        public BoolCustomProperty() { }
    }
}
