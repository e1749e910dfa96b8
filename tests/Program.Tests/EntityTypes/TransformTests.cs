/*
 * Checks parent-child Transform math on a fixed chain: a parent at (1,0,0) turned 90 degrees about
 * Y, with a child 2 along its local Z. The tests set values and call SyncAll before reading
 * derived ones. They also check which dirty flags a world-space set raises.
 */
using System.Numerics;
using EntityMathematics.Extensions;
using EntityTypes;
using Xunit;

namespace Program.Tests.EntityTypes
{
    public class TransformTests
    {
        static void AssertNear(Vector3 expected, Vector3 actual) =>
            Assert.True(Vector3.Distance(expected, actual) < 1e-4f, $"{expected} != {actual}");

        static (Transform parent, Transform child) Chain()
        {
            var parent = new Transform();
            parent.root = parent;
            parent.SetTR(new Vector3(1f, 0f, 0f), NumericsExtension.Euler(0f, 90f, 0f), false);
            // The child shares the parent as its root; its world values exist only after a sync.
            var child = new Transform { parent = parent, root = parent };
            child.SetLocalPosition(new Vector3(0f, 0f, 2f));
            child.SetLocalRotation(Quaternion.Identity);
            return (parent, child);
        }

        [Fact]
        public void WorldSetIsFlaggedAloneAndSyncDerivesTheLocalValue()
        {
            var (parent, child) = Chain();
            child.SyncAll();

            // The target (6,0,0) is 5 along world X from the parent, and undoing the parent's
            // quarter turn maps that back to local (0,0,5).
            child.SetWorldPosition(new Vector3(1f, 0f, 0f) + Vector3.UnitX * 5f);
            Assert.True(child.IsDirty(TransformDirtyState.WorldSpacePosition));
            Assert.False(child.IsDirty(TransformDirtyState.LocalSpacePosition));
            Assert.False(child.IsDirty(TransformDirtyState.WorldSpaceRotation));

            child.SyncAll();
            Assert.False(child.IsDirty(TransformDirtyState.WorldSpacePosition));
            AssertNear(new Vector3(0f, 0f, 5f), child.localPosition);
        }

        [Fact]
        public void WorldMatrixAgreesWithTheSyncedPosition()
        {
            var (parent, child) = Chain();
            child.SyncAll();

            AssertNear(new Vector3(3f, 0f, 0f), child.position);
            AssertNear(child.position, child.TransformPoint(Vector3.Zero));
            // Local (−1,0,0) turns to (0,0,1) and is added to the child's world position (3,0,0).
            AssertNear(new Vector3(3f, 0f, 1f), child.TransformPoint(new Vector3(-1f, 0f, 0f)));
            AssertNear(new Vector3(-1f, 0f, 0f), child.InverseTransformPoint(new Vector3(3f, 0f, 1f)));
        }
    }
}
