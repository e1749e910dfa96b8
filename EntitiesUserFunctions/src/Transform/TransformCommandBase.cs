using System;
using System.Linq;
using System.Collections.Generic;
using System.Xml.Serialization;
using Entities;
using EntityMathematics;
using Entities.Animation;
using System.Numerics;
using EntityTypes;
using Entities.Animation.Layers;
using Entities.Persistence;
using Entities.Animation.TimeTransform;
using Entities.Helper;
using Entities.Connection;
using Entities.Animation.ClipPlayer;
using Entities.Animation.Actions;
using Entities.Animation.Constraints;
using Entities.Components;
using Entities.Components.Animation;
using Entities.ExposedDetails;

using EntitiesUserFunctions.Interfaces;

namespace EntitiesUserFunctions.Commands.Transform
{
    /// <summary>
    /// Base class for transform commands
    /// </summary>
    /// <seealso cref="ICommandContinuousUpdate" />
	public abstract class TransformCommandBase : ICommandContinuousUpdate
	{
		/// <summary>
		/// The old value is taken from GetTransformValue while the derived type is still being
		/// built, so derived overrides run before their own constructors.
		/// </summary>
		private readonly object _oldValue;
		private object _newValue;
		private readonly string _key;
		private readonly TimeAction _timeAction;
		private readonly string _referenceKey;
		private readonly List<object> _creationList;
		private readonly List<object> _undoCreationList;

		protected abstract string GetKeyPropertyName();
		protected abstract void GetTransformValue(out string key, out object value);
		protected TransformComponent TargetTransform { get; }
		protected abstract void OnUpdate(object newValue);

		/// <summary>
		/// Gets the do path.
		/// </summary>
		/// <value>
		/// The do path.
		/// </value>
		public string doPath { get; private set; }

		/// <summary>
		/// Gets the undo path.
		/// </summary>
		/// <value>
		/// The undo path.
		/// </value>
		public string undoPath { get; private set; }

		/// <summary>
		/// Gets the do values.
		/// </summary>
		/// <value>
		/// The do values.
		/// </value>
		public object[] doValues { get; private set; }

		/// <summary>
		/// Gets the undo values.
		/// </summary>
		/// <value>
		/// The undo values.
		/// </value>
		public object[] undoValues { get; private set; }

		/// <summary>
		/// Gets a value indicating whether this instance is local space.
		/// </summary>
		/// <value>
		///   <c>true</c> if this instance is local space; otherwise, <c>false</c>.
		/// </value>
		public bool IsLocalSpace { get; private set; } = true;

		/// <summary>
		/// Gets a value indicating whether this instance is automatic key the change.
		/// </summary>
		/// <value>
		///   <c>true</c> if this instance is automatic key the change; otherwise, <c>false</c>.
		/// </value>
		public bool IsAutoKeyTheChange { get; private set; } = false;

		/// <summary>
		/// Initializes a new instance of the <see cref="TransformCommandBase"/> class.
		/// </summary>
		/// <param name="transform">The transform.</param>
		/// <param name="newValue">The new value.</param>
		/// <param name="isLocal">if set to <c>true</c> [is local].</param>
		/// <param name="addAkey">if set to <c>true</c> [add akey].</param>
		/// <exception cref="ArgumentNullException">transform</exception>
		public TransformCommandBase(TransformComponent transform, object newValue, bool isLocal, bool addAkey)
		{
			IsLocalSpace = isLocal;
			IsAutoKeyTheChange = addAkey;

			TargetTransform = transform ?? throw new ArgumentNullException(nameof(transform));
			// Virtual calls from the base constructor run before derived fields are set, so
			// GetTransformValue must not depend on them.
			GetTransformValue(out _key, out var o);
			_oldValue = o;
			_newValue = newValue;

			if (IsAutoKeyTheChange)
			{
				// With auto keying, the layer comes from the active clip when there is one,
				// otherwise from the live clip. A layer whose action is not a TimeAction makes the
				// cast throw.
				GetLayerAndReferenceKey(transform.entity, out var layer, out _referenceKey);
				_timeAction = (TimeAction)layer?.action;
			}
			else
			{
				_timeAction = null;
				_referenceKey = null;
			}

			_creationList = new List<object>();
			_undoCreationList = new List<object>();
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="TransformCommandBase"/> class.
		/// </summary>
		/// <param name="transform">The transform.</param>
		/// <param name="newValue">The new value.</param>
		/// <param name="isLocal">if set to <c>true</c> [is local].</param>
		/// <param name="addAkey">if set to <c>true</c> [add akey].</param>
		/// <param name="timeAction">The time action.</param>
		/// <param name="referenceKey">The reference key.</param>
		public TransformCommandBase(TransformComponent transform, object newValue, bool isLocal, bool addAkey,
            TimeAction timeAction, string referenceKey) : this(transform, newValue, isLocal, addAkey)
		{
			// The explicit action and key only replace the looked-up ones when both are present;
			// otherwise the values from the first constructor stay.
			if (timeAction == null || string.IsNullOrWhiteSpace(referenceKey)) return;

			_timeAction = timeAction;
			_referenceKey = referenceKey;
		}

		/// <summary>
		/// Gets the layer and reference key
		/// </summary>
		/// <param name="entity"></param>
		/// <param name="animatableLayer"></param>
		/// <param name="referenceKey"></param>
		/// <exception cref="Exception">AnimatableComponent missing in root {entity.name}</exception>
		public static void GetLayerAndReferenceKey(Entity entity, out BaseLayer animatableLayer, out string referenceKey)
		{
			// Throws when the entity has no AnimatableComponent up its parent chain, so auto
			// keying needs an animatable ancestor.
			var animatableComponent = entity.GetComponentInParent<AnimatableComponent>()
				?? throw new Exception($"AnimatableComponent missing in root {entity.name}");

			var world = entity.world as World;
			if (world.TryGetActiveClip(out var activeclip))
			{
				world.GetActorClip(activeclip, animatableComponent, out animatableLayer, out referenceKey);
			}
			else
			{
				world.GetLiveActorClip(animatableComponent, out animatableLayer, out referenceKey, true);
			}
		}

		/// <summary>
		/// Performs the command execution
		/// </summary>
		/// <returns>bool</returns>
		public bool Do()
		{
			if (TargetTransform != null)
			{
				OnUpdate(_newValue);
			}
			if (IsAutoKeyTheChange)
			{
				doPath = "MultiplePropertiesPrefix";
				undoPath = "MultiplePropertiesPrefix";
				var serializedChanges = new List<object>();
				var undoSerializedChanges = new List<object>();
				var undoCreationPaths = new List<object>();
				var creationPaths = new List<object>();

				TargetTransform.KeyThis(GetKeyPropertyName(), _timeAction, _referenceKey,
					creationPaths, serializedChanges, undoCreationPaths, undoSerializedChanges);
				
				// The creation lists add on every Do, so repeating Do on the same command makes
				// them grow with repeated entries.
				_creationList.AddRange(creationPaths);
				_undoCreationList.AddRange(undoCreationPaths);
				
				if (_creationList.Count > 0)
				{
					// Creation entries go ahead of the key changes, so receivers create keys
					// before setting their values.
					serializedChanges.InsertRange(0, _creationList);
				}

				if (_undoCreationList.Count > 0)
				{
					undoSerializedChanges.InsertRange(0, _undoCreationList);
				}

				doValues = serializedChanges.ToArray();
				undoValues = undoSerializedChanges.ToArray();
			}

			// When keying produced nothing to send, it falls back to a single property change of
			// the transform value itself.
			if (!IsAutoKeyTheChange ||
			    undoValues.Length == 0)
			{
				doPath = undoPath = SerializedPropertyChange.BuildPath(new string[] { TargetTransform.TotalPath, _key });
				undoValues = new object[] { _oldValue };
				doValues = new object[] { _newValue };
			}

			return true;
		}

		/// <summary>
		/// Re-performs the command
		/// </summary>
		/// <returns>bool</returns>
		public bool Redo()
		{
			if (TargetTransform != null)
			{
				Update(_newValue, false);
				return true;
			}
			else return false;
		}

		/// <summary>
		/// Undoes the command
		/// </summary>
		/// <returns>
		/// bool
		/// </returns>
		public bool Undo()
		{
			if (TargetTransform != null)
			{
				Update(_oldValue, false);
				return true;
			}
			else return false;
		}

		/// <summary>
		/// Updates the Undo/Redo value
		/// </summary>
		/// <param name="newValue">The new value.</param>
		/// <param name="updateNewValue">if set to <c>true</c> [update new value].</param>
		/// <returns></returns>
		/// <exception cref="InvalidOperationException">
		/// Transform base command updated list have to be same length as intialization list
		/// </exception>
		public bool Update(object newValue, bool updateNewValue = true)
		{
			if (updateNewValue)
			{
				_newValue = newValue;
			}

			// When Update is called before Do, it runs Do first so that the paths and value arrays
			// exist.
			if (string.IsNullOrEmpty(doPath) ||
			    string.IsNullOrEmpty(undoPath))
			{
				Do();
			}

			OnUpdate(newValue);

			if (IsAutoKeyTheChange &&
			    doPath == "MultiplePropertiesPrefix")
			{
				var serializedChanges = new List<object>();

				// Creation is not repeated while updating; only the value changes are regenerated,
				// with the stored creation entries put in front.
				TargetTransform.KeyThis(GetKeyPropertyName(), _timeAction, _referenceKey,
					null, serializedChanges, null, null);

				if (_creationList != null &&
				    _creationList.Count > 0)
				{
					serializedChanges.InsertRange(0, _creationList);
				}

				// The sync arrays are updated in place, so keying must give the same number of
				// entries as the first Do did.
				if (doValues.Length != serializedChanges.Count)
					throw new InvalidOperationException("Transform base command updated list have to be same length as intialization list");

				for (int i = 0; i < doValues.Length; i++)
					doValues[i] = serializedChanges[i];
			}
			else
			{
				doValues[0] = _newValue;
			}

			return true;
		}
	}
}
