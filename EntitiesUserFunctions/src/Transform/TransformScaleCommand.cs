/*
 * Scales a transform through the shared transform command base and supplies the "ts" key, the
 * "localScale" key property name and a setter. Scale is always read and written in local space,
 * whatever the isLocal flag is.
 */
using System.Numerics;
using Entities;
using Entities.Animation;
using Entities.Animation.Actions;
using Entities.Components;

namespace EntitiesUserFunctions.Commands.Transform {

    public class TransformScaleCommand : TransformCommandBase {
        public TransformScaleCommand(TransformComponent transform, Vector3 newScale, bool isLocal, bool addAKey = false)
            : base(transform, newScale, isLocal, addAKey) { }

        /// <summary>
        /// Seeds the command with the current local scale.
        /// </summary>
        public TransformScaleCommand(TransformComponent transform, bool isLocal, bool addAKey = false)
            : this(transform, transform.localScale, isLocal, addAKey) { }

        /// <summary>
        /// Shorthand for a local-space command that adds no key.
        /// </summary>
        public TransformScaleCommand(TransformComponent transform, Vector3 newScale)
            : this(transform, newScale, true, false) { }

        public TransformScaleCommand(TransformComponent transform, Vector3 newScale, bool isLocal, bool addAKey, TimeAction timeAction, string referenceKey)
            : base(transform, newScale, isLocal, addAKey, timeAction, referenceKey) { }

        /// <summary>
        /// Resize passes each new scale through Update with true, the same way Move and Rotate do
        /// in the sibling commands.
        /// </summary>
        public void Resize(Vector3 newScale) {
            Update(newScale, true);
        }

        protected override string GetKeyPropertyName() { return "localScale"; }

        protected override void GetTransformValue(out string key, out object value) {
            key = "ts";
            value = TargetTransform.localScale;
        }

        protected override void OnUpdate(object newValue) {
            TargetTransform.SetLocalScale((Vector3)newValue);
        }
    }
}
