/*
 * Custom property holding a float; it is union tag 0 in BaseCustomProperty.
 */
using MessagePack;

namespace Entities.Animation.CustomProperties
{
    [MessagePackObject]
    public class FloatCustomProperty : TypedCustomProperty<float>
    {
        public FloatCustomProperty() {}
    }
}
