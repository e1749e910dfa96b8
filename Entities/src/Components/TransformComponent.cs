/*
 * Stores an entity's local position, rotation and scale, which are its only serialized state, and
 * derives cached world values from them: world position, world rotation, lossy scale and the
 * local-to-world matrix. Each local setter first passes the value through an optional limit
 * component on the entity. It then recomputes the cached values for this transform and,
 * recursively, for its children, and finally queues a change event on the world's pipeline.
 * Freezing stores a lock flag on the root transform, which makes every transform in the tree skip
 * that recomputation until UnFreezeInternalUpdate rebuilds the whole subtree at once. World and
 * model setters convert their input into a local value through the parent's or root's matrices, so
 * the local fields always remain the source of truth.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Entities.Animation.Actions;
using Entities.Components.Limits;
using Entities.Connection;
using Entities.Extensions;
using Entities.Synchronization;
using EntityMathematics.Extensions;
using EntityTypes;
using EntityTypes.Animation.Attributes;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;
using XLabsLogger = Entities.Abstractions.Helper.Logger;
using ILogger = Serilog.ILogger;

namespace Entities.Components
{
	[MessagePackObject]
	public class TransformComponent : EntityComponent, ISynchronizedMemberPathSegment, IDeserializerHandler, ITransform
	{
		/// <summary>
		/// Short keys given to the Syncable attributes on the matching local properties below.
		/// </summary>
		public const string LOCAL_ROTATION_KEY = "tr";
		public const string LOCAL_POSITION_KEY = "tp";
		public const string LOCAL_SCALE_KEY = "ts";

		/// <summary>
		/// Only these three local fields are serialized; the world-space caches are rebuilt from
		/// them by OnDeserialize.
		/// </summary>
		[Key("_localPosition")]
		private Vector3 _localPosition;

		[Key("_localRotation")]
		private Quaternion _localRotation;

		[Key("_localScale")]
		private Vector3 _localScale;

		[IgnoreMember]
		private static readonly ILogger s_logger = XLabsLogger.GetLogger<TransformComponent>();

		/// <summary>
		/// Built once in the constructor, so the same delegate instance is handed to
		/// FireInTheEndOfPipeline on every change. Each delegate reads the property when the
		/// pipeline fires it, so handlers receive the value current at that moment rather than the
		/// value that was set.
		/// </summary>
		[IgnoreMember]
		private readonly Action<TimeLong> _eventForPositionChange;

		[IgnoreMember]
		private readonly Action<TimeLong> _eventForRotationChange;

		[IgnoreMember]
		private readonly Action<TimeLong> _eventForScaleChange;

		
		/// <summary>
		/// This event will be fired when local rotation changes in the transform component.
		/// </summary>
		public event EventHandler<Quaternion> onLocalRotationChanged;
		/// <summary>
		/// This event will be fired when local position changes in the transform component.
		/// </summary>
		public event EventHandler<Vector3> onLocalPositionChanged;
		/// <summary>
		/// This event will be fired when local scale changes in the transform component.
		/// </summary>
		public event EventHandler<Vector3> onLocalScaleChanged;

		[IgnoreMember]
		public override string Name
		{
			get => "transform";
		}

		[IgnoreMember]
		public string PathSegment
		{
			// The component's guid is its segment in synchronization paths, and TotalPath appends
			// it to the entity's path.
			get => guid.ToString();
		}

		[IgnoreMember]
		public string TotalPath
		{
			get => SerializedPropertyChange.BuildPath(entity.TotalPath, PathSegment);
		}

		[IgnoreMember]
		[ExposedProperty("Local Rotation", false)]
		[Synchronization.Syncable(LOCAL_ROTATION_KEY)]
		[AnimationTarget(nameof(localRotation), true)]
		public Quaternion localRotation
		{
			get => _localRotation;
			// The setter routes through SetLocalRotation, so rotation limits, propagation to
			// children and the change event all apply.
			internal set
			{
				SetLocalRotation(value);
			}
		}
		
		/// <summary>
		/// Applies rotation limits, but doesn't create a command for Undo/Redo. Changes happen locally.
		/// </summary>
		/// <param name="value">LocalRotation to be set on the gameobject</param>
		public void SetLocalRotation(Quaternion value)
		{
			// The limited value is stored before ChangeRotation runs, and the event is queued
			// last, so unless updates are frozen, handlers observe world values that are already
			// up to date.
			_localRotation = LimitRotation(value);
			ChangeRotation();
			entity?.world?.FireInTheEndOfPipeline(_eventForRotationChange);
		}

		[IgnoreMember]
		[ExposedProperty("Local Rotation Euler", false)]
		public Vector3 localRotationEuler
		{
			// No Euler state is stored; both the getter and the setter convert through the
			// quaternion field.
			get => localRotation.ToEuler();
			internal set => SetLocalRotationEuler(value);
		}

		public void SetLocalRotationEuler(Vector3 value)
		{
			SetLocalRotation(value.Euler());
		}

		[IgnoreMember]
		[ExposedProperty("Local Position", false)]
		[Synchronization.Syncable(LOCAL_POSITION_KEY)]
		[AnimationTarget(nameof(localPosition), "X", "Y", "Z")]
		public Vector3 localPosition
		{
			get => _localPosition;
			internal set
			{
				SetLocalPosition(value);
			}
		}
		
		/// <summary>
		/// Sets the local position of the object on the pipeline after applying position limits;
		/// no command gets created for Undo/Redo.
		/// </summary>
		/// <param name="value">localPosition to be set on the gameobject</param>
		public void SetLocalPosition(Vector3 value)
		{
			_localPosition = LimitPosition(value);
			ChangePosition();
			entity?.world?.FireInTheEndOfPipeline(_eventForPositionChange);
		}
		
		/// <summary>
		/// Writes the Local Position into the given span.
		/// </summary>
		/// <param name="value">X,Y,Z Local Position array</param>
		public void GetLocalPosition(ref Span<float> value)
		{
			// The span must hold at least three elements; a shorter span throws
			// IndexOutOfRangeException.
			value[0] = _localPosition.X;
			value[1] = _localPosition.Y;
			value[2] = _localPosition.Z;
		}

		[IgnoreMember]
		[ExposedProperty("Local Scale", false)]
		[Synchronization.Syncable(LOCAL_SCALE_KEY)]
		[ScaleVector]
		[AnimationTarget(nameof(localScale), "X", "Y", "Z")]
		public Vector3 localScale
		{
			get => _localScale;
			internal set
			{
				SetLocalScale(value);
			}
		}

		/// <summary>
		/// Applies scale limits, but doesn't create a command for Undo/Redo. Changes happen locally.
		/// </summary>
		/// <param name="value">LocalScale to be set on the gameobject</param>
		public void SetLocalScale(Vector3 value)
		{
			_localScale = LimitScale(value);
			ChangeScale();
			entity?.world?.FireInTheEndOfPipeline(_eventForScaleChange);
		}

		/// <summary>
		/// The three Limit methods follow the same rule: if the matching limit component is
		/// present, its result replaces the value; otherwise the value passes through unchanged.
		/// </summary>
		private Quaternion LimitRotation(Quaternion value)
		{
			// With no entity attached no limit applies.
			var comp = entity?.GetComponent<RotationLimitComponent>();
			if (comp != null)
			{
				return comp.RotationLimit(value);
			}

			return value;
		}

		private Vector3 LimitPosition(Vector3 value)
		{
			var comp = entity?.GetComponent<PositionLimitComponent>();
			if (comp != null)
			{
				return comp.PositionLimit(value);
			}

			return value;
		}

		private Vector3 LimitScale(Vector3 value)
		{
			var comp = entity?.GetComponent<ScaleLimitComponent>();
			if (comp != null)
			{
				return comp.ScaleLimit(value);
			}

			return value;
		}

		[IgnoreMember]
		public Entity root
		{
			get => entity?.root;
		}

		[IgnoreMember]
		public override string FriendlyName
		{
			get => "Transform";
		}

		[IgnoreMember]
		ITransform ITransform.parent => parent;

		[IgnoreMember]
		public float uniformScale
		{
			// Only the X component of the lossy scale is returned, so a lossy scale of (2,3,4)
			// reports 2.
			get => lossyScale.X;
		}
		
		ITransform ITransform.GetChild(int index) => entity?.GetChild(index).transform;

		/// <summary>
		/// When this flag is set on the root's transform, the Change methods of every transform
		/// under that root return without recomputing anything.
		/// </summary>
		[IgnoreMember]
		internal bool lockInternalUpdate { get; private set; } = false;

		/// <summary>
		/// Incremented on the root's transform once for each UpdateInternalValues call made
		/// anywhere in its tree.
		/// </summary>
		[IgnoreMember]
		public int internalUpdateCounter { get; set; } = 0;

		public TransformComponent()
		{
			_localPosition = Vector3.Zero;
			_localRotation = Quaternion.Identity;
			_localScale = Vector3.One;
			
			// The TimeLong argument is ignored; each lambda simply raises the matching public
			// event with the property's current value.
			_eventForPositionChange = (TimeLong _) => { onLocalPositionChanged?.Invoke(this,localPosition); };
			_eventForRotationChange = (TimeLong _) => { onLocalRotationChanged?.Invoke(this,localRotation); };
			_eventForScaleChange = (TimeLong _) => { onLocalScaleChanged?.Invoke(this,localScale); };
		}

		public TransformComponent(Entity entity) : this()
		{
			this.entity = entity;
		}

		/*
		This method is used during EntityPrefab creation. When we need to patch prefabs we create the transform component based on the
		type of the prefab component. When we are calling LocalSpawn... methods we need to copy the new prefab's transform data to the
		original entity during the patching. However in this stage, since the entity.transform is just a property and not a field,
		setting the new transform object is not possible, and that's why we need a Copy method.
		*/
		public void Copy(EntityComponent otherComponent)
		{
			// Components that are not TransformComponents are ignored. The three values are
			// assigned through the setters, so this entity's limits apply and three change events
			// are queued.
			var component = otherComponent as TransformComponent;
			if (component != null)
			{
				localPosition = component.localPosition;
				localRotation = component.localRotation;
				localScale = component.localScale;
			}
		}

		/// <summary>
		/// Returns the transform of the child at the given index.
		/// </summary>
		public TransformComponent GetChild(int index) => entity?.GetChild(index).transform;

		/// <summary>
		/// Returns true if the gameobject is a descendent of parent.
		/// </summary>
		public bool IsChildOf(TransformComponent trans)
		{
			if (entity != null)
			{
				// The walk starts at the parent, so a transform is never reported as a child of
				// itself, while any ancestor counts. A null argument always yields false.
				for (var t = entity.parent?.transform; t != null; t = t.parent)
				{
					if (t == trans)
						return true;
				}
			}

			return false;
		}

		public override string ToString()
		{
			// With no entity attached, the result is ".transform".
			return entity?.name + "." + Name;
		}

		public void OnDeserialize()
		{
			// Recomputes only this transform, using the parent's cached values as they are;
			// children are not updated here.
			UpdateInternalValues();
		}

		public void FreezeInternalUpdate()
		{
			// Because every Change method checks the root's flag, freezing any single transform
			// freezes its whole tree.
			if (root != null)
			{
				root.transform.lockInternalUpdate = true;
			}

			lockInternalUpdate = true;
		}

		public void UnFreezeInternalUpdate()
		{
			// If the root is locked, the whole tree is rebuilt once from the root down and the
			// root is unlocked. Otherwise, if only this transform was locked, just its subtree is
			// rebuilt. This transform's own flag is cleared in every case.
			if (root != null && root.transform.lockInternalUpdate)
			{
				root.transform.UpdateInternalValuesWithPropagate();
				root.transform.lockInternalUpdate = false;
			}
			else if (lockInternalUpdate)
			{
				UpdateInternalValuesWithPropagate();
			}

			lockInternalUpdate = false;
		}

		public void KeyThis(string propertyName, TimeAction timeAction, string referenceKey, List<object> creationBundledCommands, List<object> editBundledCommands, List<object> undoCreationBundledCommands, List<object> undoEditBundledCommands)
		{
			if (timeAction == null)
			{
				s_logger.Warning("[KeyThis] timeAction cannot be null");
				return;
			}

			// The curve is created before the property is keyed. Creation and edit commands go
			// into separate lists, each paired with its own undo list.
			timeAction.CreateCurveForProperty(this, referenceKey, propertyName, creationBundledCommands, undoCreationBundledCommands);
			timeAction.ClearAndKeyProperty(this, referenceKey, propertyName, editBundledCommands, undoEditBundledCommands);
		}

		public void UnKeyThis(string propertyName, TimeAction timeAction, string referenceKey, List<object> bundledCommands, List<object> undoBundledCommands)
		{
			if (timeAction == null)
			{
				s_logger.Warning("[KeyThis] timeAction cannot be null");
				return;
			}

			timeAction.RemoveCurveForProperty(this, referenceKey, propertyName, bundledCommands, undoBundledCommands);
		}

		#region internal update values

		private void ChangeMatrix()
		{
			// Unlike the other Change methods, this one rebuilds only the world matrices and
			// leaves the cached position, rotation and scale untouched.
			if (root?.transform.lockInternalUpdate ?? false)
			{
				return;
			}

			UpdateInteralWorldMatrix();

			for (var i = 0; i < childCount; ++i)
			{
				GetChild(i).ChangeMatrix();
			}
		}

		private void ChangeRotation()
		{
			if (root?.transform.lockInternalUpdate ?? false)
			{
				return;
			}

			// Besides the root's lock, this method also stops when only this transform is locked,
			// which ChangePosition and ChangeScale do not check.
			if (lockInternalUpdate)
				return;

			// The world position is recomputed too, because a child's world position depends on
			// its parent's rotation, and the recursion below runs this same method on each child.
			UpdateInternalPosition();
			UpdateInternalRotation();
			UpdateInteralWorldMatrix();

			for (var i = 0; i < childCount; ++i)
			{
				GetChild(i).ChangeRotation();
			}
		}

		private void ChangePosition()
		{
			if (root?.transform.lockInternalUpdate ?? false)
			{
				return;
			}

			UpdateInternalPosition();
			UpdateInteralWorldMatrix();

			for (var i = 0; i < childCount; ++i)
			{
				GetChild(i).ChangePosition();
			}
		}

		private void ChangeScale()
		{
			if (root?.transform.lockInternalUpdate ?? false)
			{
				return;
			}

			// A scale change affects children's positions through the parent's lossy scale, so
			// every cached value is recomputed rather than just the scale.
			UpdateInternalValues();

			for (var i = 0; i < childCount; ++i)
			{
				GetChild(i).ChangeScale();
			}
		}

		private void UpdateInternalValues()
		{
			// Each step reads the parent's cached values, so the parent must already be current.
			// This is why the propagating callers always recurse from parent to child.
			UpdateInternalPosition();
			UpdateInternalRotation();
			UpdateInternalScale();
			UpdateInteralWorldMatrix();

			if (root != null)
				root.transform.internalUpdateCounter++;
		}

		private void UpdateInternalValuesWithPropagate()
		{
			UpdateInternalValues();

			for (var i = 0; i < childCount; ++i)
			{
				GetChild(i)?.UpdateInternalValuesWithPropagate();
			}
		}

		internal void UpdateInternalPosition()
		{
			if (parent == null)
			{
				_position = _localPosition;
			}
			else
			{
				// For example, a parent at (10,0,0) with identity rotation and lossy scale
				// (2,2,2), and a local position of (1,0,0), give a world position of (12,0,0).
				_position = parent.position + parent.rotation.MultiplyWithVector(_localPosition * parent.lossyScale);
			}
		}

		private void UpdateInternalScale()
		{
			if (parent == null)
			{
				_lossyScale = localScale;
			}
			else
			{
				var parentScale = parent.lossyScale;
				var localScale = _localScale;
				// This is a component-wise product that ignores any rotation between levels. For
				// example, a parent lossy scale of (2,1,1) and a local scale of (3,3,3) give
				// (6,3,3).
				_lossyScale.X = localScale.X * parentScale.X;
				_lossyScale.Y = localScale.Y * parentScale.Y;
				_lossyScale.Z = localScale.Z * parentScale.Z;
			}
		}
		
		internal void UpdateInteralWorldMatrix()
		{
			// The parent's matrix must already be current, because it is read as cached rather
			// than recomputed.
			if (parent == null)
				localToWorldMatrix = localMatrix;
			else 
				localToWorldMatrix = parent.localToWorldMatrix * localMatrix;
		}

		internal void UpdateInternalRotation()
		{
			if (parent != null)
			{
				// The signs come from the root's local scale, not the parent's. With a root scale
				// of (-1,1,1), the signs are (1,-1,-1), so q.Y and q.Z are negated and the
				// rotation is mirrored. A zero in the root scale gives Math.Sign 0, which zeroes
				// the affected components.
				var parentSign = parentScaleSign;
				var q = _localRotation;
				q.X *= Math.Sign(parentSign.X);
				q.Y *= Math.Sign(parentSign.Y);
				q.Z *= Math.Sign(parentSign.Z);
				_rotation = parent.rotation * q;
			}
			else
			{
				_rotation = _localRotation;
			}
		}

		internal void ChangeHierarchy(bool persistLocalValues = false)
		{
			// The world pose is captured before any setter runs, because the setters overwrite
			// these caches.
			var worldPosition = _position;
			var worldRotation = _rotation;
			var worldScale = _lossyScale;

			if (parent != null)
			{
				if (!persistLocalValues)
				{
					// Without persistLocalValues, new local values are solved so that the world
					// pose survives under the current parent. For example, a world scale of
					// (4,4,4) under a parent lossy scale of (2,2,2) becomes a local scale of
					// (2,2,2).
					localRotation = Quaternion.Inverse(parent.rotation) * worldRotation;
					localPosition = parent.InverseTransformPoint(worldPosition);
					localScale = worldScale / parent._lossyScale;
				}
				else
				{
					// With persistLocalValues, the local values are kept and only the world caches
					// are recomputed under the current parent.
					UpdateInternalValues();
				}
			}
			else
			{
				localPosition = worldPosition;
				localRotation = worldRotation;
				localScale = worldScale;
			}

			for (var i = 0; i < childCount; ++i)
			{
				GetChild(i).ChangeHierarchy(persistLocalValues);
			}
		}

		[IgnoreMember]
		private float lossyFlip
		{
			// Always 1, so TransformDirection and InverseTransformDirection apply rotation only.
			get => 1f;
		}

		[IgnoreMember]
		private Vector3 parentScaleSign
		{
			get
			{
				// Each axis gets the product of the root's other two local scale components, whose
				// sign is what UpdateInternalRotation uses. The entity is not null-checked here;
				// the only caller reads this when a parent exists, which implies an entity.
				var v = entity.root.transform._localScale;
				var ret = Vector3.One;
				ret.X = v.Y * v.Z;
				ret.Y = v.X * v.Z;
				ret.Z = v.X * v.Y;
				return ret;
			}
		}
		[IgnoreMember] public Matrix4x4 localToWorldMatrix { get; private set; } = Matrix4x4.Identity;

		[IgnoreMember]
		private Matrix4x4 localMatrix{
			// Composed on every read from the three local fields and never cached.
			get => NumericsExtension.ComposeMatrix(_localPosition, _localRotation, _localScale);
		}

		[IgnoreMember]
		private Vector3 _position = Vector3.Zero;
		[IgnoreMember]
		private Quaternion _rotation = Quaternion.Identity;
		[IgnoreMember]
		private Vector3 _lossyScale = Vector3.One;

		[IgnoreMember]
		public Vector3 position
		{
			get
			{
				return _position;
			}
			internal set
			{
				// The value is converted into the parent's local space, so the world position
				// cache is refreshed through the localPosition setter.
				SetWorldPosition(value);
			}
		}
		
		public void SetWorldPosition(Vector3 value)
		{
			localPosition = parent?.InverseTransformPoint(value) ?? value;
		}

		public Vector3 GetWorldPosition() => _position;
		public Quaternion GetWorldRotation() => _rotation;

		[IgnoreMember]
		public Vector3 modelPosition
		{
			get
			{
				// Because ?? binds looser than *, a missing root makes the whole product null, and
				// the method falls back to the world position. For example, with a root at (5,0,0)
				// of scale 2 and no rotation, a world position of (9,0,0) maps to (2,0,0) in root
				// space and is then multiplied to (4,0,0).
				return root?.transform.InverseTransformPoint(_position)*root?.transform.localScale ?? _position;
			}
		}

		public Vector3 GetModelPosition(TransformComponent parent)
		{
			// The parent argument must not be null; its own local scale is re-applied after the
			// inverse transform.
			return parent.InverseTransformPoint(_position) * parent.localScale;
		}

		public void SetModelPosition(Vector3 value)
		{
			// The value is mapped through the root's full local-to-world matrix, or used as a
			// world position when there is no root.
			SetWorldPosition(root?.transform.TransformPoint(value) ?? value);
		}
		
		public Vector3 GetModelPosition(Vector3 childPosition)
		{
			return InverseTransformPoint(childPosition) * localScale;
		}
		
		
		
		[IgnoreMember]
		public TransformComponent parent
		{
			get => entity?.parent?.transform;
		}

		[IgnoreMember]
		public Quaternion rotation
		{
			get
			{
				return _rotation;
			}
			internal set
			{
				SetWorldRotation(value);
			}
		}

		/**
		* Sets the world rotation of the gameObject by converting it into
		* a local rotation relative to the parent.
		*/
		public void SetWorldRotation(Quaternion value)
		{
			// The direct assignment is overwritten by the localRotation setter's recomputation,
			// unless updates are frozen, in which case this value is the one that remains visible.
			_rotation = value;
			var parent = this.parent;
			localRotation = parent == null ? value : parent.rotation.Invert() * value;
		}

		[IgnoreMember]
		public Quaternion modelRotation
		{
			get
			{
				return root?.transform.InverseTransformRotation(_rotation) ?? _rotation;
			}
		}

		public void SetModelRotation(Quaternion value)
		{
			// A missing root makes the lifted product null, so the value is then treated as a
			// world rotation.
			var worldRotation = root?.transform.rotation * value ?? value;
			SetWorldRotation(worldRotation);
		}
		

		

		[IgnoreMember]
		public Vector3 lossyScale
		{
			get
			{
				return _lossyScale;
			}
		}

		[IgnoreMember]
		public Matrix4x4 worldToLocalMatrix
		{
			get
			{
				// The inverse is recomputed on every access, so each InverseTransformPoint or
				// InverseTransformVector call performs a full 4x4 inversion.
				Matrix4x4.Invert(localToWorldMatrix, out var inv);
				return inv;
			}
		}

		[IgnoreMember]
		public Vector3 up
		{
			// The direction vectors use world rotation only; scale has no effect on them.
			get => rotation.MultiplyWithVector(Vector3.UnitY);
		}

		[IgnoreMember]
		public Vector3 right
		{
			get => rotation.MultiplyWithVector(Vector3.UnitX);
		}

		[IgnoreMember]
		public Vector3 forward
		{
			get => rotation.MultiplyWithVector(Vector3.UnitZ);
		}
		
		[IgnoreMember]
		public int childCount
		{
			// Returns 0 without an entity, which ends every recursion over children.
			get => entity?.childCount ?? 0;
		}

		public Vector3 TransformPoint(Vector3 point) => localToWorldMatrix.MultiplyPoint3x4(point);

		public Vector3 TransformDirection(Vector3 direction) => (rotation.MultiplyWithVector(direction) * lossyFlip);

		public Quaternion TransformRotation(Quaternion rot) => rotation * rot;

		public Vector3 TransformVector(Vector3 vector) => localToWorldMatrix.MultiplyPointVector(vector);

		public Vector3 InverseTransformDirection(Vector3 direction) => (Quaternion.Inverse(rotation).MultiplyWithVector(direction) * lossyFlip);

		public Quaternion InverseTransformRotation(Quaternion rot) => Quaternion.Inverse(rotation) * rot;

		public Vector3 InverseTransformPoint(Vector3 point) => worldToLocalMatrix.MultiplyPoint3x4(point);

		public Vector3 InverseTransformVector(Vector3 vector) => worldToLocalMatrix.MultiplyPointVector(vector);

		public void LookAt(TransformComponent target)
		{
			LookAt(target, Vector3.UnitY);
		}

		public void LookAt(TransformComponent target, Vector3 worldUp)
		{
			if (target != null)
			{
				LookAt(target.position, worldUp);
			}
		}

		public void LookAt(Vector3 worldPosition)
		{
			LookAt(worldPosition, Vector3.UnitY);
		}

		public void LookAt(Vector3 worldPosition, Vector3 worldUp)
		{
			Internal_LookAt(worldPosition, worldUp);
		}

		private void Internal_LookAt(Vector3 worldPosition, Vector3 worldUp)
		{
			// The direction is taken from the cached world position, and the world rotation is
			// then expressed relative to the parent's world rotation.
			var worldDirection = worldPosition - position;
			var worldRotation = QuaternionExtensions.LookRotation(worldDirection, worldUp);

			if (parent == null)
				localRotation = worldRotation;
			else
				localRotation = Quaternion.Inverse(parent.rotation) * worldRotation;

			ChangeRotation();
		}

		/**
		* Moves the transform by the given translation.
		* @param x, y, z Components of the translating vector to be applied.
		* @param space `TransformSpace.Self` applies the translation along the transform's own axes,
		* `TransformSpace.World` along the world axes.
		**/
		public void Translate(float x, float y, float z, TransformSpace space = TransformSpace.Self)
		{
			Translate(new Vector3(x, y, z), space);
		}

		public void Translate(Vector3 t, TransformSpace space = TransformSpace.Self)
		{
			if (space == TransformSpace.Self)
			{
				// Self moves along the transform's own rotated axes, with scale not applied; World
				// adds the vector as is. Any other space value leaves the position unchanged. Both
				// paths go through SetWorldPosition.
				position += TransformDirection(t);
			}
			else if (space == TransformSpace.World)
			{
				position += t;
			}
		}

		public void Rotate(float x, float y, float z, TransformSpace space = TransformSpace.Self)
		{
			Rotate(new Vector3(x, y, z), space);
		}

		public void Rotate(Vector3 eulers, TransformSpace space = TransformSpace.Self)
		{
			Quaternion q = NumericsExtension.Euler(eulers.X, eulers.Y, eulers.Z);
			Rotate(q, space);
		}

		public void Rotate(Quaternion quaternion, TransformSpace space = TransformSpace.Self)
		{
			// Self post-multiplies the local rotation. Every other space value takes the world
			// branch, where the product simplifies to quaternion * rotation, applying the rotation
			// on the world side.
			if (space == TransformSpace.Self)
				localRotation = localRotation * quaternion;
			else
				rotation = rotation * Quaternion.Inverse(rotation) * quaternion * rotation;
		}

		private IEnumerable<TransformComponent> GetChildren()
		{
			if (entity == null)
				yield break;
			// Lazily yields each child's transform, and yields nothing when there is no entity.
			for (var i = 0; i < entity.children.Count; i++)
			{
				yield return entity.children[i].transform;
			}
		}
		#endregion
	}
}
