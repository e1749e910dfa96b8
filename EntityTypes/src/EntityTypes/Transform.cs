/*
 * Holds one node of a transform hierarchy: local and world position and rotation, local and
 * accumulated (lossy) scale, and a cached local-to-world matrix. Setters write only the space they
 * are given and record a dirty flag in a BitVector32; the other space stays as it was until
 * SyncAll runs. SyncAll first syncs the parent chain recursively up to the root. It then derives
 * position, rotation, scale and the world matrix in that order, so each step reads parent values
 * that are already current. Rotation conversion also reads root.localScale, so root must be set
 * whenever parent is.
 */
using System;
using System.Numerics;
using System.Collections.Specialized;
using EntityMathematics.Extensions;

namespace EntityTypes
{
    public class Transform : ITransform
    {
        /// <summary>
        /// Pending-change flags, read and written through BitVector32's int indexer using the
        /// TransformDirtyState value.
        /// </summary>
        private BitVector32 _dirtyState;

        public int bodyPart { get; set; } = 0;
        public Transform root { get; set; } = null;
        public Transform parent { get; set; } = null;
        public Vector3 localPosition { get; private set; }
        public Quaternion localRotation { get; private set; }
        public Vector3 position { get; private set; }
        public Quaternion rotation { get; set; }
        public Vector3 lossyScale { get; private set; }
        /// <summary>
        /// Starts as identity and is refreshed only by SyncAll, so setters leave it stale until
        /// then.
        /// </summary>
        public Matrix4x4 localToWorldMatrix { get; private set; } = Matrix4x4.Identity;
        private Matrix4x4 localMatrix => this.localPosition.ComposeMatrix(this.localRotation, this.localScale);
        /// <summary>
        /// Recomputed on every access. When the matrix is singular, for example with a zero scale
        /// axis, Matrix4x4.Invert outputs NaN elements, and they are returned as they are.
        /// </summary>
        public Matrix4x4 worldToLocalMatrix { get { Matrix4x4.Invert(localToWorldMatrix, out var inverse); return inverse; } }
        public Vector3 localScale { get; private set; } = Vector3.One;
        public Time timeout { get; set; } = Time.zero;

        /// <summary>
        /// Point and vector transforms use the cached matrix and so reflect the last SyncAll.
        /// Rotation transforms read rotation directly and see setter changes at once.
        /// </summary>
        public Vector3 TransformPoint(Vector3 point) => this.localToWorldMatrix.MultiplyPoint3x4(point);
        public Quaternion TransformRotation(Quaternion rot) => this.rotation * rot;
        public Vector3 TransformVector(Vector3 vector) => this.localToWorldMatrix.MultiplyPointVector(vector);
        public Quaternion InverseTransformRotation(Quaternion rot) => Quaternion.Inverse(this.rotation) * rot;
        public Vector3 InverseTransformPoint(Vector3 point) => this.worldToLocalMatrix.MultiplyPoint3x4(point);
        public Vector3 InverseTransformVector(Vector3 vector) => this.worldToLocalMatrix.MultiplyPointVector(vector);

        /// <summary>
        /// The next SyncAll overwrites this, rebuilding lossyScale from localScale and the parent.
        /// </summary>
        public void SetLossyScale(Vector3 scale)
        {
            this.lossyScale = scale;
        }

        /// <summary>
        /// For each axis, the product of root.localScale's other two axes; its sign is negative
        /// when exactly one of those two is negative. A root scale of (-1, 1, 1) gives (1, -1, -1),
        /// so the Y and Z rotation components flip sign in rotation conversion. Throws
        /// NullReferenceException when root is null.
        /// </summary>
        private Vector3 parentScaleSign { get { var parentScale = root.localScale; var invScale = Vector3.One;invScale.X = parentScale.Y * parentScale.Z; invScale.Y = parentScale.X * parentScale.Z; invScale.Z = parentScale.X * parentScale.Y; return invScale; }
            }
        ITransform ITransform.parent { get => this.parent; }
        ITransform ITransform.GetChild(int index) => throw new System.NotImplementedException();

        int ITransform.childCount { get => 0; }


        public void Flag(TransformDirtyState state) => _dirtyState[(int)state] = true;
        public void RemoveFlag(TransformDirtyState state) => _dirtyState[(int)state] = false;
        public bool IsDirty(TransformDirtyState state) => _dirtyState[(int)state];

        /// <summary>
        /// Reads only the X axis of lossyScale.
        /// </summary>
        public float uniformScale => lossyScale.X;

        /// <summary>
        /// Writes both spaces and lossyScale together without setting flags or rebuilding the
        /// matrix. A later SyncAll still recomputes one space from the other and replaces
        /// lossyScale.
        /// </summary>
        public void Set(Vector3 localPosition, Quaternion localRotation, Vector3 position, Quaternion rotation, Vector3 scale)
        {
            this.localPosition = localPosition;
            this.localRotation = localRotation;
            this.position = position;
            this.rotation = rotation;
            this.lossyScale = scale;
        }

        public void SetLocalRotation(Quaternion rotation) => this.SetRotation(rotation, false, Time.zero);
        public void SetWorldRotation(Quaternion rotation) => this.SetRotation(rotation, true, Time.zero);
        public void SetRotation(Quaternion rotation, bool worldSpace = true) => this.SetRotation(rotation, worldSpace, Time.zero);
        /// <summary>
        /// Writes only the chosen space and flags it; the other space and the matrix follow on the
        /// next SyncAll. timeout is replaced on every call, including by the zero that the short
        /// overloads pass.
        /// </summary>
        public void SetRotation(Quaternion rotation, bool worldSpace, Time timeout)
        {
            if (worldSpace)
            {
                this.Flag(TransformDirtyState.WorldSpaceRotation);
                this.rotation = rotation;
            }
            else
            {
                this.Flag(TransformDirtyState.LocalSpaceRotation);
                this.localRotation = rotation;
            }

            this.timeout = timeout;
        }

        public void SetLocalPosition(Vector3 position) => this.SetPosition(position, false, Time.zero);
        public void SetWorldPosition(Vector3 position) => this.SetPosition(position, true, Time.zero);
        /// <summary>
        /// Follows the same pattern as SetRotation: one space is written and flagged, and timeout
        /// is overwritten.
        /// </summary>
        public void SetPosition(Vector3 position, bool worldSpace, Time timeout)
        {
            if (worldSpace)
            {
                this.Flag(TransformDirtyState.WorldSpacePosition);
                this.position = position;
            }
            else
            {
                this.Flag(TransformDirtyState.LocalSpacePosition);
                this.localPosition = position;
            }

            this.timeout = timeout;
        }

        /// <summary>
        /// Sets position and rotation in one space; unlike SetPosition and SetRotation, it leaves
        /// timeout unchanged.
        /// </summary>
        public void SetTR(Vector3 position, Quaternion rotation, bool worldSpace)
        {
            if (worldSpace)
            {
                this.Flag(TransformDirtyState.WorldSpaceRotation);
                this.rotation = rotation;
                this.Flag(TransformDirtyState.WorldSpacePosition);
                this.position = position;
            }
            else
            {
                this.Flag(TransformDirtyState.LocalSpaceRotation);
                this.localRotation = rotation;
                this.Flag(TransformDirtyState.LocalSpacePosition);
                this.localPosition = position;
            }
        }

        /// <summary>
        /// When IsDirty reports a world-space position, local is derived from world. Otherwise
        /// world is rebuilt from local, whether or not the local flag is set. Only the flag of the
        /// branch taken is cleared.
        /// </summary>
        private void UpdateInternalPosition()
        {
            if (IsDirty(TransformDirtyState.WorldSpacePosition))
            {
                RemoveFlag(TransformDirtyState.WorldSpacePosition);
                if (parent == null)
                {
                    this.localPosition = this.position;
                }
                else
                {
                    // Inverse of the forward path on line 373: subtract parent position, undo
                    // parent rotation, then undo parent scale.
                    this.localPosition = parent.rotation.Invert().MultiplyWithVector(this.position - parent.position).UnScale(parent.lossyScale);
                }
            }
            else
            {
                RemoveFlag(TransformDirtyState.LocalSpacePosition);
                if (parent == null)
                {
                    this.position = this.localPosition;
                }
                else
                {
                    // Scales by the parent's lossy scale, rotates by the parent's world rotation,
                    // then offsets by the parent's world position.
                    this.position = parent.position + parent.rotation.MultiplyWithVector(this.localPosition.Scale(parent.lossyScale));
                }
            }
        }

        /// <summary>
        /// Runs without a flag check, so lossyScale always becomes the component-wise product of
        /// localScale and the parent's lossy scale; (2,1,1) under (1,3,1) gives (2,3,1).
        /// </summary>
        private void UpdateInternalScale()
        {
            if (parent == null) this.lossyScale = this.localScale; else
            {
                var parentScale = parent.lossyScale;
                var scale = this.localScale;
                this.lossyScale = new Vector3(scale.X * parentScale.X, scale.Y * parentScale.Y, scale.Z * parentScale.Z);
            }
        }

        /// <summary>
        /// Mirrors the position logic for rotation. The sign fix runs in both directions: local to
        /// world multiplies X, Y and Z by the signs, and world to local divides by them. Because
        /// each sign is ±1, the two conversions undo each other.
        /// </summary>
        private void UpdateInternalRotation()
        {
            if (IsDirty(TransformDirtyState.WorldSpaceRotation))
            {
                RemoveFlag(TransformDirtyState.WorldSpaceRotation);
                if (parent != null)
                {
                    var getRot = (parent.rotation.Invert() * rotation);
                    var signFix = this.parentScaleSign;
                    this.localRotation = new Quaternion(getRot.X / MathF.Sign(signFix.X), getRot.Y / MathF.Sign(signFix.Y), getRot.Z / MathF.Sign(signFix.Z), getRot.W);
                }
                else
                {
                    this.localRotation = rotation;
                }
            }
            else
            {
                RemoveFlag(TransformDirtyState.LocalSpaceRotation);
                if (parent != null)
                {
                    var signFix = this.parentScaleSign;
                    var setRot = this.localRotation;
                    setRot.X *= MathF.Sign(signFix.X);
                    setRot.Y *= MathF.Sign(signFix.Y);
                    setRot.Z *= MathF.Sign(signFix.Z);
                    this.rotation = parent.rotation * setRot;
                }
                else
                {
                    this.rotation = this.localRotation;
                }
            }
        }

        private void UpdateInternalValues()
        {
            // Order matters: position and rotation read parent values that are already synced, and
            // the matrix is built last from the newly derived local values.
            UpdateInternalPosition();
            UpdateInternalRotation();
            UpdateInternalScale();
            UpdateInteralWorldMatrix();
        }

        private void UpdateInteralWorldMatrix()
        {
            // Combined as parent.localToWorldMatrix * localMatrix; the parent's matrix is current
            // because SyncAll synced the parent first.
            if (parent == null) localToWorldMatrix = localMatrix; else localToWorldMatrix = parent.localToWorldMatrix * localMatrix;
        }

        /// <summary>
        /// Recurses up the parent chain before updating this node, so the cost grows with depth,
        /// and syncing several children re-syncs their shared ancestors each time. A cycle in the
        /// parent links would recurse without end.
        /// </summary>
        public void SyncAll()
        {
            if (parent != null)
                parent.SyncAll();
            UpdateInternalValues();
        }

        /// <summary>
        /// Return the stored world values, which can lag behind local-space setters until SyncAll
        /// runs.
        /// </summary>
        public Vector3 GetWorldPosition() => position;
        public Quaternion GetWorldRotation() => rotation;
    }
}
