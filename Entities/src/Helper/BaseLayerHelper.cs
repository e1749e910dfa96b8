/*
 * Queries a layer's action for body and locomotion constraints, each lookup taking the first
 * constraint of a given type. Callers can ask whether any locomotion constraint exists, whether
 * one is active, and get the left and right foot curves through the layer's labelled curve
 * shortcuts.
 */
using Entities.Animation;
using Entities.Animation.Constraints;
using Entities.Animation.Layers;

namespace Entities.Helper {
    public static class BaseLayerHelper {
        /// <summary>
        /// A layer counts as a body layer only when its action holds a SmartsuitProConstraint.
        /// </summary>
        public static bool IsBodyLayer(this BaseLayer layer) {
            SmartsuitProConstraint smartsuitProConstraint = layer.action.GetFirstConstraintByType(typeof(SmartsuitProConstraint)) as SmartsuitProConstraint;
            return smartsuitProConstraint != null;
        }

        /// <summary>
        /// Checks the three locomotion constraint kinds in turn and stops at the first one found.
        /// The out values only serve the checks and are discarded.
        /// </summary>
        public static bool IsLocomotionAvailable(this BaseLayer layer) {
            return (layer.IsLocomotionConstraintAvailable(out LocomotionConstraint locomotionConstraint1) || layer.IsLocomotionLegacyConstraintAvailable(out LocomotionLegacyConstraint locomotionConstraint2) || layer.IsFootKinematicConstraintAvailable(out FootKinematicConstraint locomotionConstraint3));
        }

        public static bool IsLocomotionLegacyConstraintAvailable(this BaseLayer layer, out LocomotionLegacyConstraint locomotionLegacyConstraint) {
            locomotionLegacyConstraint = layer.action.GetFirstConstraintByType<LocomotionLegacyConstraint>();
            return locomotionLegacyConstraint != null;
        }

        public static bool IsFootKinematicConstraintAvailable(this BaseLayer layer, out FootKinematicConstraint footKinematicConstraint) {
            footKinematicConstraint = layer.action.GetFirstConstraintByType<FootKinematicConstraint>();
            return footKinematicConstraint != null;
        }

        public static bool IsLocomotionConstraintAvailable(this BaseLayer layer, out LocomotionConstraint locomotionConstraint) {
            locomotionConstraint = layer.action.GetFirstConstraintByType<LocomotionConstraint>();
            return locomotionConstraint != null;
        }

        public static bool IsConstraintActive<T>(this BaseLayer layer) where T : BaseConstraint => layer.action.GetFirstConstraintByType<T>()?.isConstraintActive ?? false;

        /// <summary>
        /// Priority order decides the answer: if a legacy locomotion constraint exists, its flag is
        /// returned even when inactive, and the newer locomotion constraint and foot kinematics are
        /// not consulted. The result is false only when none of the three is present.
        /// </summary>
        public static bool IsLocomotionActive(this BaseLayer layer) {
            LocomotionLegacyConstraint locomotionConstraint1 = layer.action.GetFirstConstraintByType(typeof(LocomotionLegacyConstraint)) as LocomotionLegacyConstraint;
            if (locomotionConstraint1 != null)
                return locomotionConstraint1.isConstraintActive;

            LocomotionConstraint locomotionConstraint2 = layer.action.GetFirstConstraintByType(typeof(LocomotionConstraint)) as LocomotionConstraint;
            if (locomotionConstraint2 != null)
                return (bool)locomotionConstraint2?.isConstraintActive;

            FootKinematicConstraint locomotionConstraint3 = layer.action.GetFirstConstraintByType(typeof(FootKinematicConstraint)) as FootKinematicConstraint;
            if (locomotionConstraint3 != null)
                return (bool)locomotionConstraint3?.isConstraintActive;

            return false;
        }

        /// <summary>
        /// Looks up shortcuts labelled exactly "Left Foot" and "Right Foot". Each curve stays null
        /// when its shortcut is missing; otherwise it is whatever TryGetFCurve outputs.
        /// </summary>
        public static void GenerateLocomotionCurves(this BaseLayer layer, out Animation.AnimXCurves.IAnimationCurve leftFootCurve, out Animation.AnimXCurves.IAnimationCurve rightFootCurve) {
            Animation.Actions.TimeAction timeAction = layer.action as Animation.Actions.TimeAction;

            leftFootCurve = null;
            rightFootCurve = null;

            CurveReference leftFootReference = layer.curveShortcuts.Find(x => x.Label == "Left Foot");
            if (leftFootReference != null)
                timeAction.TryGetFCurve(leftFootReference.AnimatableKey, leftFootReference.CurvePath, out leftFootCurve);

            CurveReference rightFootReference = layer.curveShortcuts.Find(x => x.Label == "Right Foot");
            if (rightFootReference != null)
                timeAction.TryGetFCurve(rightFootReference.AnimatableKey, rightFootReference.CurvePath, out rightFootCurve);
        }
    }
}
