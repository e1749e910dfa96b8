using Entities.Animation;
using Entities.Animation.AnimXCurves;
using Entities.Animation.ClipPlayer;
using Entities.Animation.Layers;
using Entities.Components.Animation;
using System.Collections.Generic;

namespace EntitiesUserFunctions.Commands
{
    /// <summary>
    /// Undo and redo of a bake: what Do added (the layer in the target clip, or the new character
    /// clip) is removed again and overwritten curves get their old keys back.
    /// </summary>
    public partial class BakeClipCommand
    {
        readonly Dictionary<IAnimationCurve, IAnimationCurve> overwrittenCurves = new Dictionary<IAnimationCurve, IAnimationCurve>();
        BaseLayer addedLayer = null;
        AnimatableComponent previousMainTarget = null;
        IClipPlayer previousActiveClip = null;
        CharacterClip bakedClip = null;

        public bool Undo()
        {
            foreach (var pair in overwrittenCurves)
                pair.Key.CopyFrom(pair.Value);
            overwrittenCurves.Clear();

            if (writeIntoCharacterClip != null)
            {
                if (addedLayer != null)
                    writeIntoCharacterClip.Remove(addedLayer);
                writeIntoCharacterClip.mainTarget.component = previousMainTarget;
                if (previousActiveClip != null)
                    world.SetActiveClip(previousActiveClip);
                else
                    world.RemoveActiveClip();
            }
            else if (bakedClip != null)
            {
                world.RemoveAndResolveDependencies(bakedClip);
            }
            addedLayer = null;
            bakedClip = null;
            return false;
        }

        public bool Redo() => Do();
    }
}
