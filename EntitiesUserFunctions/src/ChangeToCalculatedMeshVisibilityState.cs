/*
 * Works out a humanoid mesh visibility state from which capture devices a Newton component has
 * paired, applies it to that component's animatable component, and keys it on the entity's actor
 * clip root layer when one exists. Do asks GetMeshVisibilityState for the target state, records
 * the current state as the undo value, sets the new one, then fills paired do and undo lists that
 * root-layer creation and keying extend. Redo runs Do again. Undo sets the recorded prior state
 * back and rekeys it without bundled lists.
 */
using Entities.Animation;
using Entities.Animation.Actions;
using Entities.Animation.Layers;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Components.LiveInput;
using Entities.ExposedDetails;
using Entities.Helper;
using Entities.Helper.Enums;
using Entities.Persistence.IWorld;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EntitiesUserFunctions.Commands
{
    /// <summary>
    /// Picks the mesh visibility from which capture devices are paired, then applies and keys it
    /// like the humanoid mesh visibility command.
    /// </summary>
    public class ChangeToCalculatedMeshVisibilityState : ICommand
    {

        private readonly AnimatableComponent _animatableComponent;
        private readonly NewtonComponent _newtonComponent;
        private readonly IActorClip _baseActorClip;
        /// <summary>
        /// Not readonly, unlike the fixed-state visibility commands, because every Do overwrites
        /// both fields.
        /// </summary>
        private MeshVisibilityState _oldVisibilityState;
        private MeshVisibilityState _visibilityState;

        private TimeAction _timeAction;

        public string doPath { get; }
        public string undoPath { get; }

        public object[] doValues { get; private set; }
        public object[] undoValues { get; private set; }

        public ChangeToCalculatedMeshVisibilityState(NewtonComponent newtonComponent)
        {
            _newtonComponent = newtonComponent ?? throw new ArgumentNullException(nameof(newtonComponent));
            // Construction throws ArgumentNullException when the Newton component has no
            // animatable component; the string given becomes the exception's parameter name.
            _animatableComponent = newtonComponent.animatableComponent ?? throw new ArgumentNullException("Animatable component is missing for mesh visibility command");
            // The actor clip is looked up once here, so Do and Undo key whichever clip existed at
            // construction.
            WorldHelper.TryGetActorClip(_animatableComponent.entity, out _baseActorClip);
            doPath = undoPath = "MultiplePropertiesPrefix";
        }

        public bool Do()
        {
            // Both states are re-read on every Do, so Redo recomputes from the devices paired at
            // that moment. Undo restores the state captured by the latest Do.
            _visibilityState = GetMeshVisibilityState(_newtonComponent);
            _oldVisibilityState = _animatableComponent.HumanoidMeshVisibilityState;
            _animatableComponent.SetHumanoidMeshVisibilityState(_visibilityState);

            List<object> doValues = new List<object>();
            List<object> undoValues = new List<object>();

            // Entries alternate a property target path and a one-element array holding its value.
            doValues.Add(ExposedPropertyFactory.BuildUniquePropertyTargetPath(_animatableComponent, "HumanoidMeshVisibilityState"));
            doValues.Add(new object[] { _visibilityState });

            undoValues.Add(ExposedPropertyFactory.BuildUniquePropertyTargetPath(_animatableComponent, "HumanoidMeshVisibilityState"));
            undoValues.Add(new object[] { _oldVisibilityState });
            
            if (_baseActorClip != null)
            {
                BaseLayer rootLayer = _baseActorClip.AddRootLayerIfNotExist(doValues, undoValues);
                _timeAction = (TimeAction)rootLayer.action;
                // The state keyed is read back from the component after the set, rather than taken
                // from the computed value.
                _timeAction.ClearAndKeyProperty(_animatableComponent.HumanoidMeshVisibilityState,
                    _animatableComponent,
                    "*MainTarget*",
                    "HumanoidMeshVisibilityState",
                    bundledCommands: doValues,
                    undoBundledCommands: undoValues);
            }

            this.doValues = doValues.ToArray();
            this.undoValues = undoValues.ToArray();

            return true;
        }

        public bool Redo() => Do();

        public bool Undo()
        {
            // Before any Do this field still holds the enum's default value, since only Do assigns
            // it.
            _animatableComponent.SetHumanoidMeshVisibilityState(_oldVisibilityState);
            // Relies on Do having run first: _timeAction is set only inside Do.
            if (_baseActorClip != null)
            {
                _timeAction.ClearAndKeyProperty(_oldVisibilityState,
                     _animatableComponent,
                     "*MainTarget*",
                     "HumanoidMeshVisibilityState");
            }

            return true;
        }


        private MeshVisibilityState GetMeshVisibilityState(NewtonComponent newtonComponent)
        {
            // Only whether each query succeeds is used; the out devices are discarded.
            bool hasBodyPaired = newtonComponent.TryGetPairedBodyCapture(out PairedSensorhubDevice<BaseLiveInputComponent> _, false, false);
            bool hasLeftHandPaired = newtonComponent.TryGetPairedSmartgloveLeft(out PairedSensorhubDevice<SmartglovesComponent> _, false);
            bool hasRightHandPaired = newtonComponent.TryGetPairedSmartgloveRight(out PairedSensorhubDevice<SmartglovesComponent> _, false);
            // Hands count as paired only when both the left and right gloves are paired.
            bool hasHandsPaired = hasLeftHandPaired && hasRightHandPaired;
            bool hasFacePaired = newtonComponent.TryGetPairedFaceCapture(out PairedSensorhubDevice<FaceCaptureComponent> _, false);

            return GetMeshVisibilityState(hasBodyPaired, hasHandsPaired, hasFacePaired);
        }


        /// <summary>
        /// For example, body unpaired, both gloves paired and face paired gives
        /// HumanoidBTGloves_BTHelmet; with only the left glove plus face, hands count as unpaired
        /// and the result is HumanoidBTHelmet.
        /// </summary>
        private MeshVisibilityState GetMeshVisibilityState(bool hasBodyPaired, bool hasHandsPaired, bool hasFacePaired)
        {
            // A paired body capture wins over everything else. With nothing paired, the result is
            // the same full suit, gloves and helmet state.
            if (hasBodyPaired)
            {
                return MeshVisibilityState.HumanoidBTSuit_BTGloves_BTHelmet;
            }
            else if (hasHandsPaired && hasFacePaired)
            {
                return MeshVisibilityState.HumanoidBTGloves_BTHelmet;
            }
            else if (hasHandsPaired)
            {
                // Reached only when both gloves are paired and no face capture is paired.
                return MeshVisibilityState.HumanoidBTGloves;
            }
            else if (hasFacePaired)
            {
                return MeshVisibilityState.HumanoidBTHelmet;
            }
            else
            {
                return MeshVisibilityState.HumanoidBTSuit_BTGloves_BTHelmet;
            }
        }

    }
}
