/*
 * Stores a pose as entity references paired by index with 4x4 matrices: slot i of the reference
 * list and slot i of the matrix array describe the same node. Slots are either sized up front and
 * filled with SetNode, or appended with Add, which grows both together. After loading, Deserialize
 * passes a world to each non-null reference.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;
using Entities.Components.Reference;
using EntityMathematics.Extensions;
using Entities.Persistence.IWorld;
using MessagePack;

namespace Entities.Components
{
    [MessagePackObject(true)]

    public class NodeMatrixPose
    {
        public NodeMatrixPose(string name, int count)
        {
            this.Name = name;
            // Fills the list with count null slots so SetNode can write by index; the matrices
            // start as all-zero values, not identity. With count 3, both hold three empty entries.
            _nodes.AddRange(new EntityReference[count]);
            _transforms = new Matrix4x4[count];
        }

        /// <summary>
        ///     Deep Clone
        /// </summary>
        public NodeMatrixPose(NodeMatrixPose source)
        {
            Name = source.Name;
            IsBindPose = source.IsBindPose;

            // Deep Copy the nodes
            _nodes.Clear();
            _nodes.AddRange(new EntityReference[source._nodes.Count]);
            for (int i = 0; i < source._nodes.Count; i++)
            {
                // Each non-null reference is rebuilt with the same entity and entityId, so the
                // clone shares no reference objects with the source; null slots stay null.
                _nodes[i] = source._nodes[i] == null ? null : new EntityReference { entity = source._nodes[i].entity, entityId = source._nodes[i].entityId };
            }
            // Copy the matrices itself
            _transforms = new Matrix4x4[source._transforms.Length];
            Array.Copy(source._transforms, _transforms, _transforms.Length);
        }

        [SerializationConstructor] private NodeMatrixPose() { }

        public string Name { get; set; }
        public bool IsBindPose { get; set; } = true;

        [System.Reflection.Obfuscation] private readonly List<EntityReference> _nodes = new List<EntityReference>();
        [System.Reflection.Obfuscation] private Matrix4x4[] _transforms = null;

        public int GetCount() => _nodes.Count;


        public void SetNode(int index, Entity node, Matrix4x4 transform)
        {
            // Only entity is set, so GetNodeGuidRaw for this slot reads the new reference's
            // default entityId, while GetNodeGuid reads the entity's guid.
            _nodes[index] = new EntityReference() { entity = node };
            _transforms[index] = transform;
        }

        /// <summary>
        /// Returns -1 when nothing matches; null slots and missing entities give a null guid, which
        /// never equals nodeId, so even Find(Guid.Empty) skips them.
        /// </summary>
        public int Find(Guid nodeId)
            => _nodes.FindIndex(e => e?.entity?.guid == nodeId);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Guid GetNodeGuid(int index) => _nodes[index]?.entity?.guid ?? Guid.Empty;
        public Guid GetNodeGuidRaw(int index) => _nodes[index]?.entityId ?? Guid.Empty;
        public Entity GetNode(int index) => _nodes[index].entity;

        public void GetMatrix(int index, out Matrix4x4 transform)
        {
            transform = _transforms[index];
        }

        public Matrix4x4 GetMatrix(int index) => _transforms[index];

        public void GetMatrixFlatten(int index, Span<double> matrix)
        {
            _transforms[index].Flatten(matrix);
        }


        public void Deserialize(IWorldOfEntities world)
        {
            foreach (EntityReference n in _nodes)
            {
                n?.Deserialize(world);
            }
        }

        public bool Contains(Entity entity)
        {
            if (entity == null)
                return false;
            // A null argument returns false instead of matching null slots.
            return _nodes.Exists(x => x != null && x.entity == entity);
        }

        public void Add(Entity entity, Matrix4x4 matrix)
        {
            if (entity == null)
            {
                throw new ArgumentNullException(nameof(entity));
            }

            EntityReference entityReference = new EntityReference { entity = entity };
            _nodes.Add(entityReference);

            // Each call copies every existing matrix into an array one longer: with 3 matrices, a
            // 4-long array is made and the new matrix lands at index 3, the same index as its
            // reference.
            Matrix4x4[] newTransforms = new Matrix4x4[_transforms.Length + 1];
            Array.Copy(_transforms, newTransforms, _transforms.Length);
            newTransforms[newTransforms.Length - 1] = matrix;
            _transforms = newTransforms;
        }
    }
}
