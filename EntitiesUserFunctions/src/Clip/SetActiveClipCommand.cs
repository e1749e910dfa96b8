/*
 * Makes a given clip the world's active clip and records the clip that was active at construction.
 * Undo puts that clip back, or removes the active clip when there was none, so the world returns
 * to its earlier state either way. Path and value properties are never assigned, and Do and Undo
 * return false.
 */
using System;
using Entities.Animation.ClipPlayer;
using Entities.Persistence.IWorld;

namespace EntitiesUserFunctions.Commands.Clip
{
    public class SetActiveClipCommand : ICommand
    {
        private readonly IWorldOfEntities _world;
        private readonly IClipPlayer _newActiveClip;
        private readonly IClipPlayer _prevActiveClip;

        public string doPath { get; }
        public string undoPath { get; }
        public object[] doValues { get; }
        public object[] undoValues { get; }

        public SetActiveClipCommand(IClipPlayer clipPlayer, IWorldOfEntities world)
        {
            _newActiveClip = clipPlayer ?? throw new ArgumentNullException(nameof(clipPlayer));
            _world = world ?? throw new ArgumentNullException(nameof(world));
            _world.TryGetActiveClip(out _prevActiveClip);
        }

        public bool Do()
        {
            _world.SetActiveClip(_newActiveClip);
            return false;
        }

        public bool Redo()
        {
            return Do();
        }

        public bool Undo()
        {
            if (!(_prevActiveClip is null))
                _world.SetActiveClip(_prevActiveClip);
            else
                _world.RemoveActiveClip();
            return false;
        }
    }
}
