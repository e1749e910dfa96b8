/*
 * Bundles the state used during an FBX import: the user's options, the target world and animatable
 * component, a native scene pointer, the root entity, a unit scale factor and a node-ID-to-entity
 * lookup.
 */
using System.Collections.ObjectModel;
using Entities;
using Entities.Components.Animation;
using Entities.Persistence;

namespace EntitiesExporters.Importers.FBX
{
    internal class FbxImporterInternalOptions
    {
        public FbxImporterOptions     userOptions            { get; set; }
        public World                  world                  { get; set; }
        public AnimatableComponent    animatableComponent    { get; set; }
        public nint                   scenePtr               { get; set; }
        public Entity                 sceneRootEntity        { get; set; }
        public float                  unitsScaleFactor       { get; set; }
        public ReadOnlyDictionary<ulong, Entity> nodeIdToEntityMap { get; set; }
    }
}
