/*
 * Declares pairing live input components with an actor's NewtonComponent in a scene, unpairing
 * them by device type or all at once, and finding pairable devices of a type in a World. Flags
 * named for auto pairing choose whether connected devices are handled too.
 */
using System.Collections.Generic;
using DeviceLibrary;
using Entities.Components;
using Entities.Components.LiveInput;
using Entities.Persistence;

namespace StudioRuntimes.Managers
{
    public interface IInputPairingManager
    {
        List<BaseLiveInputComponent> PairLiveInputWithActor(IStudioScene scene, NewtonComponent newtonComponent, BaseLiveInputComponent liveInput, bool autoPairConnectedDevices);
        void UnpairDeviceTypeFromActor(InputDeviceTypes deviceType, IStudioScene scene, NewtonComponent newtonComponent, bool autoUnpairConnectedDevices);
        void UnpairAllInputDevicesFromActor(IStudioScene scene, NewtonComponent newtonComponent);
        /// <summary>
        /// Results are keyed by string and sorted through SortedDictionary.
        /// </summary>
        SortedDictionary<string, BaseLiveInputComponent> GetPairableDevicesOfType(InputDeviceTypes deviceType, World world);
        bool HasAnyPairableInputDevice(InputDeviceTypes deviceType, World world);
        bool HasAnyPairableInputDevice(World world);
    }
}
