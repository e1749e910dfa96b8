/*
 * Moves a transform through the shared transform command base and supplies the position-specific
 * pieces: the "tp" key with the current value in the chosen space, the "localPosition" key
 * property name, and how a new value is applied. Move feeds live drag positions through Update,
 * and OnUpdate writes them to the local or world position.
 */
using System.Numerics;
using Entities;
using Entities.Components;

namespace EntitiesUserFunctions.Commands.Transform {
    public class TransformPositionCommand : TransformCommandBase {

        /// <summary>
        /// When true, OnUpdate discards the incoming Y, so only X and Z change.
        /// </summary>
        public bool MoveInGroundPlane { get; set; } = false;

        public TransformPositionCommand(TransformComponent transform, Vector3 newPosition, bool isLocal, bool AddAKey = false)
            : base(transform, newPosition, isLocal, AddAKey) { }

        /// <summary>
        /// Uses the current local position as the starting value even when isLocal is false.
        /// </summary>
        public TransformPositionCommand(TransformComponent transform, bool isLocal, bool AddAKey = false)
            : base(transform, transform.localPosition, isLocal, AddAKey) { }

        public TransformPositionCommand(TransformComponent transform, Vector3 newPosition, bool isLocal, bool AddAKey, Entities.Animation.Actions.TimeAction timeAction, string referenceKey)
            : base(transform, newPosition, isLocal, AddAKey, timeAction, referenceKey) { }

        public void Move(Vector3 newPosition) {
            Update(newPosition, true);
        }

        protected override string GetKeyPropertyName() { return "localPosition"; }

        protected override void GetTransformValue(out string key, out object value) {
            key = "tp";
            // Reports the position in the same space that OnUpdate writes.
            value = IsLocalSpace ? TargetTransform.localPosition : TargetTransform.position;
        }
        
        protected override void OnUpdate(object newValue) {
            var pos = (Vector3)newValue;

            // Keeps the current Y in the space being edited, so the drag stays at its present height.
            if (MoveInGroundPlane) {
                pos.Y = IsLocalSpace ? TargetTransform.localPosition.Y : TargetTransform.position.Y;
            }
            
            if (IsLocalSpace) {
                TargetTransform.SetLocalPosition(pos);
            }
            else {
                TargetTransform.SetWorldPosition(pos);
            }
        }
    }
}
