/*
 * Collects translation and rotation keys for one transform, each keyed by a float time.
 */
using System.Collections.Generic;
using System.Numerics;

namespace EntitiesExporters.Exporters.GLTF
{
    internal class TransformKeyframes
    {
        public Dictionary<float, Vector3> Translation { get; private set; }
        public Dictionary<float, Quaternion> Rotation { get; private set; }

        public TransformKeyframes(bool initializeTranslation)
        {
            // With false, Translation stays null, so check it before adding keys.
            if (initializeTranslation)
            {
                Translation = new Dictionary<float, Vector3>();
            }
            Rotation = new Dictionary<float, Quaternion>();
        }
    }
}
