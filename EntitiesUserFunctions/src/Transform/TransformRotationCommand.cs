/*
 * Rotates a transform through the shared transform command base and supplies the "tr" key, the
 * "localRotation" key property name and the way a new value is applied. Values arrive either as a
 * Quaternion or as a Vector3 of Euler angles, and OnUpdate dispatches on the runtime type in local
 * or world space.
 */
using System.Numerics;
using Entities;
using Entities.Animation;
using Entities.Animation.Actions;
using Entities.Components;
using EntityMathematics.Extensions;

namespace EntitiesUserFunctions.Commands.Transform {
    public class TransformRotationCommand : TransformCommandBase {
        /// <summary>
        /// Passes the Euler vector to the base unchanged, so OnUpdate later receives a Vector3.
        /// </summary>
        public TransformRotationCommand(TransformComponent transform, Vector3 euler, bool isLocal, bool AddAKey = false)
            : base(transform, euler, isLocal, AddAKey) { }

        public TransformRotationCommand(TransformComponent transform, Quaternion newRotation, bool isLocal, bool AddAKey = false)
            : base(transform, newRotation, isLocal, AddAKey) { }

        /// <summary>
        /// Seeds the command with the current local rotation even when isLocal is false.
        /// </summary>
        public TransformRotationCommand(TransformComponent transform, bool isLocal, bool AddAKey = false)
            : base(transform, transform.localRotation, isLocal, AddAKey) { }
        
        public TransformRotationCommand(TransformComponent transform, Quaternion newRotation, bool isLocal, bool AddAKey, TimeAction timeAction, string referenceKey)
            : base(transform, newRotation, isLocal, AddAKey, timeAction, referenceKey) { }

        public void Rotate(Quaternion newRotation) {
            Update(newRotation, true);
        }

        protected override string GetKeyPropertyName() { return "localRotation"; }

        protected override void GetTransformValue(out string key, out object value) {
            key = "tr";
            value = IsLocalSpace ? TargetTransform.localRotation : TargetTransform.rotation;
        }

        protected override void OnUpdate(object newValue) {
            if (IsLocalSpace) {
                if (newValue is Quaternion) {
                    TargetTransform.SetLocalRotation((Quaternion) newValue);
                } else if (newValue is Vector3) {
                    // Local space has a dedicated Euler setter; the world branch instead converts
                    // the vector with the Euler extension before calling SetWorldRotation.
                    TargetTransform.SetLocalRotationEuler ((Vector3) newValue);
                } else {
                    // Any other type, such as a boxed float, throws InvalidCastException naming
                    // that type.
                    throw new System.InvalidCastException($"{newValue.GetType()} cannot be used to set rotation");
                }
            }
            else {		
                if(newValue is Quaternion) {
                    TargetTransform.SetWorldRotation((Quaternion)newValue);
                } else if (newValue is Vector3) {
                    TargetTransform.SetWorldRotation(((Vector3) newValue).Euler());
                } else {
                    throw new System.InvalidCastException($"{newValue.GetType()} cannot be used to set rotation");
                }
            }
        }
    }
}
