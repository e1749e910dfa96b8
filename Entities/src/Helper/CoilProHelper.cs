using Entities.Persistence;
using Entities.Components.LiveInput;
using System;
using Entities.Animation.ClipPlayer;
using Entities.Animation.Layers;
using System.Collections.Generic;
using System.Linq;
using Entities.Animation.Constraints;
using Entities.Components;
using Entities.Animation;
using Entities.Animation.Actions.LiveActions;
using IWorld = Entities.Persistence.IWorld;

namespace Entities.Helper {
    //Offers different helpers for getting specific coilpro related data from newtoncomponents, so you can get anything you want from anywhere
    public static class CoilProHelper {
        //Check if a newtoncomponents coilpro is both attached and connected
        public static bool IsCoilProConnected(this NewtonComponent newton, out CoilProComponent coilProComponent) {
            // When a clip is active, its layers decide the answer and sensorhub pairings are not
            // consulted.
            if (newton.entity.world.TryGetActiveClip(out IClipPlayer clipPlayer))
                return clipPlayer.IsCoilProConnected(out coilProComponent, newton);

            //Check if newtoncomponents coilpro is connected only by comparing to the sensorhubpairings    
            if(IsCoilProAttached(newton, out coilProComponent))
                return IsCoilProConnected(newton);

            return false;
        }

        //Try to find an cliplayer with a connected coilpro that has a mainentity newton with the provided newtons guid
        public static bool IsCoilProConnected(this IClipPlayer clipPlayer, out CoilProComponent coilProComponent, NewtonComponent newton = null) {

            // The connection check runs before the attach check. When the connection check fails,
            // coilProComponent keeps whatever value an earlier clip left in it.
            foreach (ActorClip clip in clipPlayer.GetClips().Where((clip => clip is ActorClip)).Select((clip => clip as ActorClip)))
            {
                //Check if this cliplayer has an attached coilpro (More performant that just checking if its attached AND connected)
                if (!clip.IsCoilProConnected() || !clip.IsCoilProAttached(out coilProComponent))
                    continue;
                //Return true if were not looking for a newtoncomponent
                if (newton == null)
                    return true;
                //Discard this clip if its newton component does not match the requested newton
                if (!clip.TryGetMainTargetEntityComponent<NewtonComponent>(out NewtonComponent newtonComponent)
                    || newtonComponent.guid != newton.guid)
                    continue;
                //Return truu since this clip has a connected coilpro with the requested newton as mainentity
                return true;
            }
            coilProComponent = null;
            return false;
        }
        //Check if the smartgloves paired to a newtoncomponent are both connected to a coilpro
        private static bool IsCoilProConnected(this NewtonComponent newton) => IsCoilProConnected(
            newton.GetPairedSmartgloveLeft(true)?.device,
            newton.GetPairedSmartgloveRight(true)?.device);
        //Check if the constrained smartglove layers in an given clip has both their gloves connected and coilpro connected
        private static bool IsCoilProConnected(this ActorClip actorClip) => IsCoilProConnected(
            actorClip.GetLeftHandLayerEntity()?.GetComponent<SmartglovesComponent>(),
            actorClip.GetRightHandLayerEntity()?.GetComponent<SmartglovesComponent>());
        //Check if left and right gloves are connected and have a connected coilpro
        private static bool IsCoilProConnected(SmartglovesComponent sgLeft, SmartglovesComponent sgRight) {
            // Both gloves are required. A single paired glove counts as not connected.
            if (sgLeft == null || sgRight == null) return false;

            return sgLeft.IsCoilProAvailable() && sgRight.IsCoilProAvailable();
        }

        //Check if a newtoncomponent have an attached coilpro
        public static bool IsCoilProAttached(this NewtonComponent newton, out CoilProComponent coilProComponent) {
            if (newton.entity.world.TryGetActiveClip(out IClipPlayer clipPlayer))
                return clipPlayer.IsCoilProAttached(out coilProComponent, newton);
            //Check if newtoncomponents coilpro is attached only by comparing to the sensorhubpairings    
            if (newton.TryGetPairedCoilPro(out IWorld.PairedSensorhubDevice<CoilProComponent> device)) {
                coilProComponent = device.device;
                return true;
            }
            coilProComponent = null;
            return false;
        }

        //Try to find an cliplayer with a attached coilpro that has a mainentity newton with the provided newtons guid
        public static bool IsCoilProAttached(this IClipPlayer clipPlayer, out CoilProComponent coilProComponent, NewtonComponent newton = null) {
            coilProComponent = null;
            // Only the first layer with a coil constraint is checked in each clip. Such a layer
            // without a CoilProComponent throws, because that setup is inconsistent.
            foreach (AnimationClip clip in clipPlayer.GetClips()) {
                //Check if the clip contains an layer using a smartglove coilpro constraint
                if (!clip.TryGetFirstLayerUsingConstraint<SmartglovesCoilProConstraint>(out BaseLayer layer))
                    continue;
                //Check if this cliplayer has an coilpro component
                if (!layer.TryGetFirstLayerLiveInputComponent<CoilProComponent>(out coilProComponent))
                    throw new InvalidOperationException(
                        $"Could not find {typeof(CoilProComponent)} in the coil layer");
                //Return true if were not looking for a newtoncomponent
                if (newton == null) {
                    return true;
                }
                //Discard this clip if its newton component does not match the requested newton
                if (!clip.TryGetMainTargetEntityComponent<NewtonComponent>(out NewtonComponent newtonComponent)
                    || newtonComponent.guid != newton.guid) continue;
                //Return truu since this clip has an coilpro with the requested newton as mainentity
                return true;
            }
            return false;
        }

        //This method is used in coilpres connected smartglove layers to hide similar layers if theyre already visible
        //Check if the provided coilpro is both connected and attached to any newtoncomponents (not necessarily the same newton!)
        public static List<NewtonComponent> GetCoilProAttachedActors(this CoilProComponent coil, bool ignoreDisconnected = false) {
            List<NewtonComponent> attachedActors = new List<NewtonComponent>();
            List<Entity> entities = null;
            lock (((World)coil.entity.world).playbacklock)
                entities = coil.entity.world.Entities.ToList();

            foreach (Entity entity in entities) {
                // Only Pilot entities are expected to carry a NewtonComponent.
                if (entity.GetEntityType() != EntityTypes.Enums.EntityType.Pilot)
                    continue;

                NewtonComponent newton = entity.GetComponent<NewtonComponent>();
                if ((ignoreDisconnected ? newton.IsCoilProConnected(out CoilProComponent coilPro) : newton.IsCoilProAttached(out coilPro)) && coilPro.guid == coil.guid) {
                    attachedActors.Add(newton);
                }
            }
            return attachedActors;
        }

        public static List<SmartglovesComponent> GetCoilConnectedSmartgloves(this IWorld.IWorldOfEntities world,
            NewtonComponent pairedNewton = null,
            bool onlyCoilConnectedDevices = true,
            bool ignorePairedDevices = false, bool ignoreUnpairedDevices = false, bool ignoreDisconnected = true) {

            // Contradictory filters would always give an empty list, so they throw instead.
            if (ignorePairedDevices & ignoreUnpairedDevices)
                throw new InvalidOperationException(
                    $"Either {nameof(ignorePairedDevices)} or {nameof(ignoreUnpairedDevices)} need to be false, or everything will be filtered out");
            if (pairedNewton != null & ignorePairedDevices)
                throw new InvalidOperationException($"Filtering both paired devices and devices paired to a specific NewtonComponent will yield no results");

            List<SmartglovesComponent> devices = new List<SmartglovesComponent>();

            foreach (NewtonComponent newton in world.GetAllEntitiesWithComponent<NewtonComponent>()) {
                if (pairedNewton != null && newton.guid != pairedNewton.guid)
                    continue;
                if (ignorePairedDevices && !newton.IsUnpairedLiveInputGhost())
                    continue;
                if (ignoreUnpairedDevices && newton.IsUnpairedLiveInputGhost())
                    continue;

                // onlyCoilConnectedDevices requires a live coil link. Otherwise a coil assignment
                // is enough.
                if (newton.TryGetPairedSmartgloveLeft(out IWorld.PairedSensorhubDevice<SmartglovesComponent> leftDevice, ignoreDisconnected) && ( onlyCoilConnectedDevices ? leftDevice.device.IsCoilProAvailable() : leftDevice.device.TryGetAssignedCoilPro(out _) ))
                    devices.Add(leftDevice.device);
                if (newton.TryGetPairedSmartgloveRight(out IWorld.PairedSensorhubDevice<SmartglovesComponent> rightDevice, ignoreDisconnected) && (onlyCoilConnectedDevices ? rightDevice.device.IsCoilProAvailable() : rightDevice.device.TryGetAssignedCoilPro(out _)))
                    devices.Add(rightDevice.device);

                // Only one newton can match this guid, so the scan can stop early.
                if (pairedNewton != null)
                    break;
            }

            return devices;
        }

        //This try-method is a bit unnessary, but it offers more comfort when reaching components and doing checks in multiple steps
        public static bool TryGetCoilProComponent(this BaseLiveAction liveAction, out CoilProComponent coilProComponent) {
            coilProComponent = null;

            if (liveAction.GetLiveInputComponent<BaseLiveInputComponent>() is SmartglovesComponent sg)
                sg.TryGetAssignedCoilPro(out coilProComponent);
            return coilProComponent != null;
        }

        /// <summary>
        /// Lower residual is better: 6 or less is GOOD, up to 12 is MEDIUM, up to 25 is BAD, and
        /// above 25 is INVALID. Example: 8.5 gives MEDIUM.
        /// </summary>
        public static CoilResidualQuality GetCoilSignalQuality( this SmartglovesComponent smartglovesComponent ) {

            float emfValue = smartglovesComponent.GetCoilProSensorEmfResidual();

            if ( emfValue > 25f )
                return CoilResidualQuality.INVALID;
            if ( emfValue > 12f )
                return CoilResidualQuality.BAD;
            if( emfValue > 6f )
                return CoilResidualQuality.MEDIUM;

            return CoilResidualQuality.GOOD;
        }

        /// <summary>
        /// Checks run in priority order, so a disconnected glove reports NO_SIGNAL even if
        /// saturation were also flagged.
        /// </summary>
        public static CoilSignalStatus GetCoilSignalStatus( this SmartglovesComponent smartglovesComponent ) {
            if( !smartglovesComponent.IsCoilProAvailable() )    // Device is disconnected from coilPro
                return CoilSignalStatus.NO_SIGNAL;
            if( smartglovesComponent.IsCoilProSensorEmfSaturated() )    // Device signal is too close to the coilpro
                return CoilSignalStatus.SATURATED;
            if( !smartglovesComponent.IsCoilProSensorEmfFlipDecided() ) // Device flip state is still undecided
                return CoilSignalStatus.FLIP_UNDECIDED;

            return CoilSignalStatus.NORMAL;
        }
    }
}
