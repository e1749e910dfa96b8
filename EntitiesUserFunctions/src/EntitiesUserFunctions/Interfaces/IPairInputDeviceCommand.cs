/*
 * Command that also exposes the live input component it acts on.
 */
using Entities.Components.LiveInput;

namespace EntitiesUserFunctions.Interfaces
{
    public interface IPairInputDeviceCommand : ICommand
    {
        BaseLiveInputComponent LiveInputComponent { get; }
    }
}
