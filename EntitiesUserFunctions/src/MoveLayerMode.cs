/*
 * Three ways to move a layer: to a given index, up, or down.
 */
using Entities.Animation;
using Entities.Animation.Layers;
using Entities.Components;
using Entities.Components.Animation;

namespace EntitiesUserFunctions.Commands
{
    public enum MoveLayerMode
    {
        MOVE_TO_INDEX,
        MOVE_UP,
        MOVE_DOWN
    }
}
