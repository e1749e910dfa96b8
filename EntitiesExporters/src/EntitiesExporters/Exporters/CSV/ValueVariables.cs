/*
 * Pairs a ValueType tag with a float value, which defaults to zero when the constructor leaves it
 * out.
 */
using System.Numerics;

namespace EntitiesExporters.Exporters.CSV
{
    public struct ValueVariables
    {
        public ValueType type;
        public float value;

        public ValueVariables(ValueType type, float value = 0f, Vector3 rotation = default)
        {
            this.type = type;
            this.value = value;
        }
    }
}
