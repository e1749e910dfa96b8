/*
 * Clears the world's active clip, remembering whichever clip was active when the command was built
 * so Undo can reselect it. Do and Undo return false, and the path and value properties are never
 * assigned, so they stay null.
 */
using System;
using Entities.Animation.ClipPlayer;
using Entities.Persistence.IWorld;

namespace EntitiesUserFunctions.Commands.Clip
{
    public class DeselectActiveClipCommand : ICommand
    {
        private readonly IWorldOfEntities _world;
        private readonly IClipPlayer _prevActiveClip;

        public string doPath { get; }
        public string undoPath { get; }
        public object[] doValues { get; }
        public object[] undoValues { get; }

        public DeselectActiveClipCommand(IWorldOfEntities world)
        {
            _world = world ?? throw new ArgumentNullException(nameof(world));
            _world.TryGetActiveClip(out _prevActiveClip);
        }

        public bool Do()
        {
            _world.RemoveActiveClip();
            return false;
        }

        public bool Redo()
        {
            return Do();
        }

        public bool Undo()
        {
            // If no clip was active at construction, Undo leaves the world with no active clip.
            if (!(_prevActiveClip is null))
                _world.SetActiveClip(_prevActiveClip);
            return false;
        }
    }
}
