/*
 * Changes which animatable component a clip treats as its main target. The new target and the
 * clip's current target are stored as the do and undo values, and Do and Undo read them back from
 * those arrays, so whatever sits in doValues[0] or undoValues[0] is what gets applied. Both
 * directions share one path built from the clip's path.
 */
using Entities.Animation;
using Entities.Animation.Actions;
using Entities.Animation.ClipPlayer;
using Entities.Animation.Layers;
using System;
using System.Numerics;
using Entities.Components;
using Entities.Connection;
using Entities.Components.Animation;

namespace EntitiesUserFunctions.Commands.Clip
{
    public class SetClipMainTargetCommand : ICommand
    {
        #region Members

        private readonly BaseClip _clip;

        #endregion

        #region ICommandFunction

        public string doPath { get; }
        public string undoPath { get; }
        public object[] doValues { get; }
        public object[] undoValues { get; }

        #endregion

        #region Ctors

        public SetClipMainTargetCommand(BaseClip clip, AnimatableComponent newMainTarget)
        {
            _clip = clip ?? throw new ArgumentNullException(nameof(clip));

            doPath = undoPath = SerializedPropertyChange.BuildPath(_clip.TotalPath, "BaseClip_SetMainTargetEntity");
            doValues = new object[] { newMainTarget };
            // The previous target is read here, when the command is built, not when Do runs.
            undoValues = new object[] { clip.GetMainTarget() };
        }

        public bool Do()
        {
            // The as cast gives null when the stored value is not an AnimatableComponent, and that
            // null is what SetMainTarget receives.
            _clip.SetMainTarget(doValues[0] as AnimatableComponent);
            return true;
        }

        public bool Redo()
        {
            return Do();
        }

        public bool Undo()
        {
            _clip.SetMainTarget(undoValues[0] as AnimatableComponent);
            return true;
        }

        #endregion
    }
}
