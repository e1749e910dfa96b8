using System;
using System.Collections.Generic;
using System.Linq;
using DeviceLibrary;
using DeviceLibrary.Helpers;
using EntityTypes;
using Entities.Animation.Actions.LiveActions;
using Entities.Components;
using Entities.Components.LiveInput;
using Entities.Persistence;
using EntitiesUserFunctions;
using EntitiesUserFunctions.Commands.LiveInputPairing;
using EntitiesUserFunctions.Interfaces;
using Serilog;
using Entities.Abstractions.Helper;
using StudioRuntimes.Exceptions;
using StudioRuntimes.JalvorixDevices;
using StudioRuntimes.Utilities;

namespace StudioRuntimes.Managers
{
	public class InputPairingManager : IInputPairingManager
	{
		private readonly ICommercialManager _commercialManager;
		private readonly IJalvorixDeviceManager _jalvorixDeviceManager;

		private readonly ILogger _logger;

		public InputPairingManager(ICommercialManager commercialManager, IJalvorixDeviceManager jalvorixDeviceManager)
		{
			_logger = Logger.GetLogger<InputPairingManager>();
			_commercialManager = commercialManager;
			_jalvorixDeviceManager = jalvorixDeviceManager;
		}

		/// <summary>
		/// Pairs the given <see cref="BaseLiveInputComponent"/> with the provided <see cref="NewtonComponent"/>.
		/// </summary>
		/// <param name="scene">The scene the <see cref="NewtonComponent"/> exists in.</param>
		/// <param name="newtonComponent">The Newton to pair the live input with.</param>
		/// <param name="liveInput">The live input type.</param>
		/// <param name="autoPairConnectedDevices">Auto pair any parent or child devices if any exist from this device?</param>
		/// <returns>The list of <see cref="BaseLiveInputComponent"/> that were paired to the new Newton and/or unpaired from the old one. Null if nothing was paired.</returns>
		/// <exception cref="EntitlementAccessViolationException">Scene FaceCaptureComponent is not available on current plan for the team.</exception>
		/// <exception cref="NotImplementedException">deviceType not handled in the case statement.</exception>
		public List<BaseLiveInputComponent> PairLiveInputWithActor(IStudioScene scene, NewtonComponent newtonComponent, BaseLiveInputComponent liveInput, bool autoPairConnectedDevices)
		{
			List<ICommand> commands = new List<ICommand>();
			World world = scene.world;

			//  Add the pairing commands for the requested device.
			commands.AddRange(GetPairDeviceCommands(world, newtonComponent, liveInput));
			// An empty list means nothing needs to change, for example when the device is already
			// paired to this Newton, so linked devices are not auto-paired either.
			if (commands.Count == 0) return null;

			//  Auto-pair any additional devices.
			if (autoPairConnectedDevices) commands.AddRange(PairConnectedDevices(world, newtonComponent, liveInput));

			// All unpair and pair commands go to the scene as one bundle, so the displacing
			// unpairs and the new pairs are applied together.
			scene.NewtonPairingBundledCommands(commands, newtonComponent);
			// Returns only devices that received a pair command; the unpair commands in the same
			// bundle are left out of the result.
			return commands.Where(x => x is IPairInputDeviceCommand).Cast<IPairInputDeviceCommand>().Select(x => x.LiveInputComponent).ToList();
		}

		/// <summary>
		/// Unpairs the given <see cref="InputDeviceTypes"/> with the provided <see cref="NewtonComponent"/>.
		/// </summary>
		/// <param name="deviceType">The live input device to unpair.</param>
		/// <param name="scene">The scene the <see cref="NewtonComponent"/> exists in.</param>
		/// <param name="newtonComponent">The <see cref="NewtonComponent"/> to unpair the live input from.</param>
		/// <param name="autoUnpairConnectedDevices">Auto unpair any parent or child devices if any exist from the device being removed?</param>
		/// <exception cref="NotImplementedException">deviceType not handled in the case statement.</exception>
		public void UnpairDeviceTypeFromActor(InputDeviceTypes deviceType, IStudioScene scene, NewtonComponent newtonComponent, bool autoUnpairConnectedDevices)
		{
			var commands = GetUnpairDeviceCommands(deviceType, scene, newtonComponent, autoUnpairConnectedDevices);
			if (commands.Count == 0) return;

			scene.NewtonPairingBundledCommands(commands, newtonComponent);
		}

		/// <summary>
		/// Unpairs all of the available input types from the given NewtonComponent.
		/// </summary>
		/// <param name="scene">The scene this takes place in.</param>
		/// <param name="newtonComponent">The Newton to unpair input devices from.</param>
		public void UnpairAllInputDevicesFromActor(IStudioScene scene, NewtonComponent newtonComponent)
		{
			List<ICommand> commands = new List<ICommand>();
			foreach (InputDeviceTypes deviceType in Enum.GetValues(typeof(InputDeviceTypes)).Cast<InputDeviceTypes>()
				.Where(x => x.CanPairToActor()))
			{
				// Linked-device cascading is off here because every pairable type is already
				// visited in this loop.
				commands.AddRange(GetUnpairDeviceCommands(deviceType, scene, newtonComponent, false));
			}

			if (commands.Count == 0) return;
			scene.NewtonPairingBundledCommands(commands, newtonComponent);
		}

		/// <summary>
		/// Gets all of the pairable live input components in the scene that match the given device type.
		/// Unpairable ones are filtered out.
		/// </summary>
		/// <param name="deviceType">The device type to filter.</param>
		/// <param name="world">The world this takes place in.</param>
		/// <returns>A dictionary of pairable devices, with the dictionary key being the friendly name for the UI.</returns>
		public SortedDictionary<string, BaseLiveInputComponent> GetPairableDevicesOfType(InputDeviceTypes deviceType, World world)
		{
			var pairableDevices = new SortedDictionary<string, BaseLiveInputComponent>();
			foreach(var liveAction in GetAllPairableLiveActions(world)
				.Where(x => DeviceLibraryHelper.GetInputDeviceType(x) == deviceType))
			{
				pairableDevices.Add(liveAction.GetDisplayName(_jalvorixDeviceManager, true), liveAction.GetLiveInputComponent<BaseLiveInputComponent>());
			}

			return pairableDevices;
		}

		/// <summary>
		/// Checks if there are any pairable input devices of the given device type.
		/// </summary>
		/// <param name="deviceType">The device type to check for.</param>
		/// <param name="world">This relevant world.</param>
		/// <returns>True of yes.</returns>
		public bool HasAnyPairableInputDevice(InputDeviceTypes deviceType, World world) =>
			GetPairableDevicesOfType(deviceType, world).Count > 0;

		/// <summary>
		/// Checks if there are any pairable input devices.
		/// </summary>
		/// <param name="world">This relevant world.</param>
		/// <returns>True of yes.</returns>
		public bool HasAnyPairableInputDevice(World world) => GetAllPairableLiveActions(world).Count() > 0;


		/// <summary>
		/// Generates a list of commands that will pair the given device to the given <see cref="NewtonComponent"/>. 
		/// </summary>
		/// <param name="world">The world this take place in.</param>
		/// <param name="newtonComponent">The Newton to pair to.</param>
		/// <param name="liveInputComponent">The provided input device to pair.</param>
		/// <returns>A list of commands to execute. May be empty.</returns>
		/// <exception cref="EntitlementAccessViolationException">Scene FaceCaptureComponent is not available on current plan for the team.</exception>
		/// <exception cref="NotImplementedException">deviceType not handled in the case statement.</exception>
		private List<ICommand> GetPairDeviceCommands(World world, NewtonComponent newtonComponent, BaseLiveInputComponent liveInputComponent)
		{
			List<ICommand> commands = new List<ICommand>();
			
			//  Check for entitlements.
			InputDeviceTypes deviceType = liveInputComponent.GetInputDeviceType();
			// Checked before anything else, so a plan without face capture throws before any
			// unpair command is built.
			if (deviceType == InputDeviceTypes.FaceCapture &&
			    !_commercialManager.GetSelectedTeamEntitlementsOrDefault().AccessFaceCapture)
				throw new EntitlementAccessViolationException("Face Capture is not available on active team's subscription plan.");


			//  If it's already paired to this Newton, do nothing.
			if(IsDevicePairedToNewton(liveInputComponent, newtonComponent, out var existingDevice, out var hasPairedSimilarType))
				return commands;

			//  Check this Newton for a paired device to unpair.
			if (hasPairedSimilarType)
				commands.Add(GetUnpairDeviceCommand(world, newtonComponent, existingDevice));


			//  Check the DT instance for any Newtons to unpair.
			if (IsLiveInputAlreadyPaired(world, liveInputComponent, out var previousNewton) && previousNewton != newtonComponent)
				commands.Add(GetUnpairDeviceCommand(world, previousNewton, liveInputComponent));


			// Left and right gloves use the same command type; the component itself tells which
			// hand it is.
			commands.Add(deviceType switch
			{
				InputDeviceTypes.ValidationSmartsuit or InputDeviceTypes.SmartsuitPro =>
					(ICommand) new PairNewtonWithBodyCaptureCommand(world, newtonComponent, liveInputComponent),
				InputDeviceTypes.SmartgloveLeft => new PairNewtonWithSmartglovesCommand(world, newtonComponent,
					liveInputComponent as SmartglovesComponent),
				InputDeviceTypes.SmartgloveRight => new PairNewtonWithSmartglovesCommand(world, newtonComponent,
					liveInputComponent as SmartglovesComponent),
				InputDeviceTypes.FaceCapture => new PairNewtonWithFaceCaptureCommand(world, newtonComponent,
					liveInputComponent as FaceCaptureComponent),
				_ => throw new NotImplementedException(deviceType.ToString())
			});

			return commands;
		}
		
		/// <summary>
		/// Gets the commands you'll need to unpair the given input device type. Think of this as a wrapper around the
		/// <see cref="GetUnpairDeviceCommand"/> to clean the code.
		/// </summary>
		/// <param name="deviceType">The device type to unpair.</param>
		/// <param name="scene">The scene this takes place in.</param>
		/// <param name="newtonComponent">The Newton to unpair from.</param>
		/// <param name="autoUnpairConnectedDevices">Auto unpair any parent or child devices of the unpaired device?</param>
		/// <returns>The list of unpairing commands. May be empty.</returns>
		/// <exception cref="NotImplementedException">If the device type doesn't have an implemented unpairing method yet.</exception>
		private List<ICommand> GetUnpairDeviceCommands(InputDeviceTypes deviceType, IStudioScene scene, NewtonComponent newtonComponent, bool autoUnpairConnectedDevices)
		{
			BaseLiveInputComponent pairedDevice = null;
			List<ICommand> commands = new List<ICommand>();
			World world = scene.world;

			//  Get the paired device of the given device type.
			switch (deviceType)
			{
				// Both suit types share the one body capture slot on the Newton.
				case InputDeviceTypes.ValidationSmartsuit or InputDeviceTypes.SmartsuitPro:
					pairedDevice = newtonComponent.GetPairedBodyCapture(false, false)?.device;
					break;
				case InputDeviceTypes.SmartgloveLeft:
					pairedDevice = newtonComponent.GetPairedSmartgloveLeft(false)?.device;
					break;
				case InputDeviceTypes.SmartgloveRight:
					pairedDevice = newtonComponent.GetPairedSmartgloveRight(false)?.device;
					break;
				case InputDeviceTypes.FaceCapture:
					pairedDevice = newtonComponent.GetPairedFaceCapture(false)?.device;
					break;
			}
			// Nothing of this type is paired, so there is nothing to unpair and no linked devices
			// to cascade.
			if (pairedDevice == null) return commands;

			//  Add the command to unpair
			commands.Add(GetUnpairDeviceCommand(world, newtonComponent, pairedDevice));

			//  Auto-unpair any additional devices.
			if (autoUnpairConnectedDevices) commands.AddRange(UnpairConnectedDevices(world, newtonComponent, pairedDevice));
			return commands;
		}

		private ICommand GetUnpairDeviceCommand(World world, NewtonComponent newtonComponent, IInputDevice device)
		{
			// The unpair commands carry no device, only the Newton, so the device is used just to
			// choose which slot to clear.
			return DeviceLibraryHelper.GetInputDeviceType(device) switch
			{
				InputDeviceTypes.SmartsuitPro or InputDeviceTypes.ValidationSmartsuit =>
					new UnpairNewtonFromBodyCaptureCommand(world, newtonComponent),
				InputDeviceTypes.SmartgloveLeft => new UnpairNewtonFromSmartglovesLeftCommand(world, newtonComponent),
				InputDeviceTypes.SmartgloveRight => new UnpairNewtonFromSmartglovesRightCommand(world, newtonComponent),
				InputDeviceTypes.FaceCapture => new UnpairNewtonFromFaceCaptureCommand(world, newtonComponent),
				_ => throw new NotImplementedException()
			};
		}
		
		/// <summary>
		/// Generates a list of commands that will pair the given <see cref="BaseLiveInputComponent"/> to the given <see cref="NewtonComponent"/>. 
		/// </summary>
		/// <param name="world">The world this takes place in.</param>
		/// <param name="newtonComponent">The Newton this will be paired to.</param>
		/// <param name="pairedLiveInput">The live input being paired.</param>
		private List<ICommand> PairConnectedDevices(World world, NewtonComponent newtonComponent, BaseLiveInputComponent pairedLiveInput)
		{
			List<ICommand> commands = new List<ICommand>();

			IJalvorixDevice parentDevice = null;
			IJalvorixDevice matchingSmartglovePair = null;

			// A suit counts as a parent only if it reports child devices; a suit without children
			// pairs nothing extra.
			if (pairedLiveInput is SmartsuitProComponent liveActionBodyCapture &&
			    _jalvorixDeviceManager.TryGetJalvorixDevice(liveActionBodyCapture, out var jalvorixDeviceBodyCapture) &&
			    jalvorixDeviceBodyCapture.ChildDevices.Count > 0)
				parentDevice = jalvorixDeviceBodyCapture;

			// A glove with a hub parent follows the parent branch; only a glove without a parent
			// looks for its sibling glove.
			if (pairedLiveInput is SmartglovesComponent liveActionSmartglove &&
			    !TryGetParentDevice(liveActionSmartglove, out parentDevice))
				TryGetMatchingSmartglovePair(liveActionSmartglove, out matchingSmartglovePair);

			if (parentDevice != null) //  -- Found a parent device. Auto-pair child devices if possible.
			{
				//  Add paired body capture.
				//  This won't happen unless the parent device is Gloves, but there's no harm in testing it.
				if (TryGetLiveInputComponent<SmartsuitProComponent>(parentDevice, world,
					    out var childBodyCapture) &&
				    pairedLiveInput.DeviceID != childBodyCapture.DeviceID)
					commands.AddRange(GetPairDeviceCommands(world, newtonComponent, childBodyCapture));

				//  Add paired gloves.
				if (parentDevice.TryGetChildInputDevice(InputDevices.SmartgloveLeft, out var childSmartgloveLeft) &&
				    TryGetLiveInputComponent<SmartglovesComponent>(childSmartgloveLeft, world,
					    out var pairedLiveInputLeft) &&
				    pairedLiveInput.DeviceID != pairedLiveInputLeft.DeviceID)
					commands.AddRange(GetPairDeviceCommands(world, newtonComponent, pairedLiveInputLeft));
				if (parentDevice.TryGetChildInputDevice(InputDevices.SmartgloveRight, out var childSmartgloveRight) &&
				    TryGetLiveInputComponent<SmartglovesComponent>(childSmartgloveRight, world,
					    out var pairedLiveInputRight) &&
				    pairedLiveInput.DeviceID != pairedLiveInputRight.DeviceID)
					commands.AddRange(GetPairDeviceCommands(world, newtonComponent, pairedLiveInputRight));
			}
			else if (matchingSmartglovePair != null) //  If this paired device is a smartglove, then also pair the other.
			{
				// The sibling glove goes through the full pair path, so it also displaces any
				// glove in its slot and any previous owner.
				if (TryGetLiveInputComponent<SmartglovesComponent>(matchingSmartglovePair, world,
					    out var liveInputSmartgloves))
				{
					InputDeviceTypes gloveType = liveInputSmartgloves.GetInputDeviceType();
					// The sibling is found by hub serial and generic glove type, so its concrete
					// type is checked before pairing.
					if (gloveType is not (InputDeviceTypes.SmartgloveLeft or InputDeviceTypes.SmartgloveRight))
						throw new InvalidCastException(
							$"Expected type {InputDeviceTypes.SmartgloveLeft} or {InputDeviceTypes.SmartgloveRight}; is {gloveType}");
					commands.AddRange(GetPairDeviceCommands(world, newtonComponent, liveInputSmartgloves));
				}
			}

			return commands;
		}

		/// <summary>
		/// Generates a list of commands that will unpair the provided <see cref="IInputDevice"/> from the given
		/// <see cref="NewtonComponent"/>. 
		/// </summary>
		/// <param name="world">The world this takes place in.</param>
		/// <param name="newtonComponent">The Newton to unpair from.</param>
		/// <param name="unpairedLiveInput">The live input to unpair.</param>
		private List<ICommand> UnpairConnectedDevices(World world, NewtonComponent newtonComponent, BaseLiveInputComponent unpairedLiveInput)
		{
			List<ICommand> commands = new List<ICommand>();

			IJalvorixDevice parentDevice = null;
			IJalvorixDevice matchingSmartglovePair = null;

			switch (unpairedLiveInput.GetInputDeviceType())
			{
				case InputDeviceTypes.ValidationSmartsuit or InputDeviceTypes.SmartsuitPro:
					// A suit is treated as its own parent so that gloves attached to it are
					// unpaired along with it.
					_jalvorixDeviceManager.TryGetJalvorixDevice(unpairedLiveInput, out parentDevice);
					break;
				case InputDeviceTypes.SmartgloveLeft or InputDeviceTypes.SmartgloveRight:
					// Parent lookup comes first; the sibling glove search runs only when the glove
					// has no parent.
					if (TryGetParentDevice(unpairedLiveInput, out parentDevice)) break;
					if (TryGetMatchingSmartglovePair(unpairedLiveInput, out matchingSmartglovePair)) break;
					break;
			}

			if(parentDevice != null)   //  -- Found a parent device. Auto-unpair child devices if possible.
			{
				// Checks whether the parent itself is paired as body capture; a glove parent has
				// no body slot and matches nothing here.
				if(IsDevicePairedToNewton(parentDevice, newtonComponent, out var childBodyCapture, out _)) commands.Add(GetUnpairDeviceCommand(world, newtonComponent, childBodyCapture));
				if (parentDevice.TryGetChildInputDevice(InputDevices.SmartgloveLeft, out var childSmartgloveLeft) &&
				    IsDevicePairedToNewton(childSmartgloveLeft, newtonComponent, out var pairedLiveInputLeft, out _))
					commands.Add(GetUnpairDeviceCommand(world, newtonComponent, pairedLiveInputLeft));
				if (parentDevice.TryGetChildInputDevice(InputDevices.SmartgloveRight, out var childSmartgloveRight) &&
				    IsDevicePairedToNewton(childSmartgloveRight, newtonComponent, out var pairedLiveInputRight, out _))
					commands.Add(GetUnpairDeviceCommand(world, newtonComponent, pairedLiveInputRight));
			}
			else if(matchingSmartglovePair != null)   //  If this device is a smartglove, then also remove the other.
			{
				// Only unpairs the sibling if this Newton still holds it; a sibling paired
				// elsewhere is left alone.
				if (IsDevicePairedToNewton(matchingSmartglovePair, newtonComponent, out var pairedLiveInputLeft, out _))
					commands.Add(GetUnpairDeviceCommand(world, newtonComponent, pairedLiveInputLeft));
			}

			return commands;
		}

		/// <summary>
		/// Wrapper around grabbing all of the pairable live actions in the given world.
		/// </summary>
		/// <param name="world">The world to check.</param>
		/// <returns>Pairable live actions.</returns>
		private IEnumerable<BaseLiveAction> GetAllPairableLiveActions(World world) => world.animation.sceneLiveActions
			.Where(x => x.IsDataReceiverLive() && !world.IsLiveActionManuallyPaired(x));

		/// <summary>
		/// Gets the live input component from the provided device, if it exists in the given world.
		/// </summary>
		/// <param name="device">The device to check for.</param>
		/// <param name="world">This relevant world.</param>
		/// <param name="liveInputComponent">The output parameter of the live input component.</param>
		/// <typeparam name="T">The type of live input component to look for.</typeparam>
		/// <returns>True if the device exists in the world. Always false if the world is null.</returns>
		private bool TryGetLiveInputComponent<T>(IInputDevice device, World world,
			out T liveInputComponent) where T : BaseLiveInputComponent
		{
			liveInputComponent = null;
			// A null world or device returns false with a null output and no lookup.
			if (world == null || device == null) return false;

			liveInputComponent = world.GetLiveActionByDeviceID(device.DeviceID)?.GetLiveInputComponent<T>();
			return liveInputComponent != null;
		}

		/// <summary>
		/// Checks if the provided live input component is already paired to any Newton.
		/// </summary>
		/// <param name="world">The world to this take place in.</param>
		/// <param name="liveInputComponent">The live input to check.</param>
		/// <param name="pairedNewton">The output parameter the paired Newton component. May be null if none is paired.</param>
		/// <returns>True if the live input is already paired.</returns>
		private bool IsLiveInputAlreadyPaired(World world, BaseLiveInputComponent liveInputComponent,
			out NewtonComponent pairedNewton) =>
			world.IsLiveActionManuallyPaired(world.GetLiveActionByDeviceID(liveInputComponent.DeviceID),
				out pairedNewton);

		/// <summary>
		/// Checks the <see cref="NewtonComponent"/> to determine if the given <see cref="IInputDevice"/> is paired to it, by either
		/// an old or new session ID.
		/// </summary>
		/// <param name="device">The input device to check. May be null.</param>
		/// <param name="newton">The <see cref="NewtonComponent"/> to check.</param>
		/// <param name="pairedComponent">The output paired component, if every there is one. May be null.</param>
		/// <param name="isPairedToDeviceType">If the device wasn't paired, is the <see cref="NewtonComponent"/> paired to a different, but similar device?</param>
		/// <returns>True if the device is already paired.</returns>
		private bool IsDevicePairedToNewton(IInputDevice device, NewtonComponent newton,
			out BaseLiveInputComponent pairedComponent, out bool isPairedToDeviceType)
		{
			pairedComponent = null;
			// A null device or unhandled type leaves pairedComponent null, so both outputs report
			// nothing paired.
			switch (device?.GetInputDeviceType())
			{
				case InputDeviceTypes.ValidationSmartsuit or InputDeviceTypes.SmartsuitPro:
					if (newton.TryGetPairedBodyCapture(out var pairedBodyCapture, false, false)) pairedComponent = pairedBodyCapture.device;
					break;
				case InputDeviceTypes.SmartgloveLeft:
					if (newton.TryGetPairedSmartgloveLeft(out var pairedGloveLeft, false)) pairedComponent = pairedGloveLeft.device;
					break;
				case InputDeviceTypes.SmartgloveRight:
					if (newton.TryGetPairedSmartgloveRight(out var pairedGloveRight, false)) pairedComponent = pairedGloveRight.device;
					break;
				case InputDeviceTypes.FaceCapture:
					if (newton.TryGetPairedFaceCapture(out var pairedFace, false)) pairedComponent = pairedFace.device;
					break;
			}

			// True when the slot is occupied at all, even by a different device; callers use this
			// to unpair the occupant.
			isPairedToDeviceType = pairedComponent != null;
			return isPairedToDeviceType && pairedComponent.DeviceID == device.DeviceID;
		}
		
		/// <summary>
		/// Checks if there is a parent device of the provided input device.
		/// </summary>
		/// <param name="device">The device to check for a parent.</param>
		/// <param name="parentDevice">The output parameter of the parent device if it exists. May be null.</param>
		/// <returns>True if the device has a parent.</returns>
		private bool TryGetParentDevice(IInputDevice device, out IJalvorixDevice parentDevice)
		{
			// SingleOrDefault throws if more than one managed device lists this device as a child.
			parentDevice = _jalvorixDeviceManager.Devices
				.SingleOrDefault(x => x.ChildDevices.Exists(y => y.DeviceID == device.DeviceID));
			return parentDevice != null;
		}

		/// <summary>
		/// Checks if this device is a Smartglove and has a matching "pair". 
		/// </summary>
		/// <param name="device">The input device to check.</param>
		/// <param name="otherDevice">The output parameter of the matching device. May be null.</param>
		/// <returns>True if the device is a smartglove and doesn't have a parent device.</returns>
		private bool TryGetMatchingSmartglovePair(IInputDevice device, out IJalvorixDevice otherDevice)
		{
			otherDevice = null;
			if (!_jalvorixDeviceManager.TryGetJalvorixDevice(device, out var thisDevice)) return false;

			// The sibling is another glove on the same hub; SingleOrDefault throws if the hub has
			// more than one other glove.
			otherDevice = _jalvorixDeviceManager.Devices
				.SingleOrDefault(x => x.DeviceID != thisDevice.DeviceID
				                      && x.HubSerialNumber == thisDevice.HubSerialNumber
				                      && x.InputDeviceGeneric == InputDevices.Smartgloves);
			return otherDevice != null;
		}
	}
}
