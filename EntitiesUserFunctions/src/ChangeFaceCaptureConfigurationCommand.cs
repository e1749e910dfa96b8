/*
 * Swaps the face-correction configuration on the first FaceCaptureConstraint found in an actor
 * clip's layers. The constructor finds the constraint and builds one property path used for both
 * do and undo, rooted at the action for a live reference layer or at the clip plus layer index for
 * an instance layer. The new configuration becomes doValues and the current one undoValues, so Do
 * and Undo only apply one of these two stored values.
 */
using System;
using Entities.Animation;
using Entities.Animation.Constraints;
using Entities.Animation.Layers;
using Entities.ExposedDetails;

namespace EntitiesUserFunctions.Commands
{
    public class ChangeFaceCaptureConfigurationCommand : ICommand
    {
        private readonly FaceCaptureConstraint _constraint;

        public string doPath { get; private set; }

        public string undoPath { get; private set; }

        public object[] doValues { get; private set; }
        public object[] undoValues { get; private set; }

        public ChangeFaceCaptureConfigurationCommand(IActorClip clip, FaceCorrectionConfiguration configuration)
        {
            // Construction fails if no layer uses the constraint or the found layer's action lacks
            // it, so Do and Undo always have a constraint.
            if (!clip.TryGetFirstLayerUsingConstraint<FaceCaptureConstraint>(out var layer))
            {
                throw new InvalidOperationException($"No layer in {clip.Name} contains a FaceCaptureConstraint");
            }

            _constraint = layer.action.GetFirstConstraintByType<FaceCaptureConstraint>() ??
                          throw new InvalidOperationException($"Layer {layer.FriendlyName} in {clip.Name} does not contain a FaceCaptureConstraint");


            // For layer kinds other than these two, doPath and undoPath stay null.
            if (layer is LiveTimeActionReferenceLayer liveLayer)
            {
                var constraintIndex = liveLayer.action.baseConstraints.IndexOfConstraint(_constraint.guid);
                undoPath = doPath =
                    ExposedPropertyFactory.BuildUniquePropertyTargetPath(liveLayer.action, "constraints", "containers",
                        constraintIndex,
                        "constraint", "Configuration");
            }

            else if (layer is TimeActionInstanceLayer instanceLayer)
            {
                var layerIndex = clip.GetLayers().IndexOf(instanceLayer);
                var constraintIndex = instanceLayer.action.baseConstraints.IndexOfConstraint(_constraint.guid);
                undoPath = doPath =
                    ExposedPropertyFactory.BuildUniquePropertyTargetPath((IClip)clip, "layers", layerIndex,
                        "timeAction", "constraints", "containers", constraintIndex, "constraint", "Configuration");
            }

            doValues = new object[] { configuration };
            // Read at construction time, so Undo restores the configuration that was current when
            // the command was built, not when Do ran.
            undoValues = new object[] { _constraint.Configuration };
        }

        public bool Do()
        {
            _constraint.SetConfiguration((FaceCorrectionConfiguration)doValues[0]);
            return true;
        }

        public bool Redo() => Do();

        public bool Undo()
        {
            _constraint.SetConfiguration((FaceCorrectionConfiguration)undoValues[0]);
            return true;
        }
    }
}
