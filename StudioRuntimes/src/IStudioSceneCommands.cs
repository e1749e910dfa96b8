/*
 * Declares scene edits on actors and characters: running a batch of commands for pairing an actor,
 * and adding, removing and tuning custom character retargeting. Float settings are reached through
 * a returned IFloatChangeHandle, while toggles are set directly with a bool.
 */
using System.Collections.Generic;
using Entities.Components;
using Entities.Components.Animation;
using EntitiesUserFunctions;
using StudioRuntimes.TransformHandles;
using StudioRuntimes.Utilities;

namespace StudioRuntimes
{
    /// <summary>
    /// Scene edits that go through the scene's undoable commands.
    /// </summary>
    public interface IStudioSceneCommands
    {
        /// <summary>
        /// Takes the commands as one list together with the actor they apply to.
        /// </summary>
        void NewtonPairingBundledCommands(List<ICommand> commands, NewtonComponent newtonComponent);
        void AddCustomCharacterRetargeting(NewtonComponent actor, AnimatableComponent character);
        void RemoveCustomCharacterRetargeting(NewtonComponent actor);
        void ChangeRetargetingConfigurationToggleState(RetargetedSkinConfigurationsComponent character, StudioRetargetingHelper.RetargetingConfigurationToggles toggle, bool state);
        IFloatChangeHandle RequestHandleForRetargetingConfigurationFloatValue(RetargetedSkinConfigurationsComponent character, StudioRetargetingHelper.RetargetingConfigurationFloats type);
    }
}
