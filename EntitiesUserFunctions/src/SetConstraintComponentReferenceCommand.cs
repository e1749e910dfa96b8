/*
 * Repoints a constraint's component reference at a given entity component, as an undoable command.
 * Do checks that the reference belongs to the constraint and that the constraint belongs to the
 * layer's action. It then finds the nearest AnimatableComponent up the entity hierarchy and writes
 * the animatable key and component path into the reference. When the layer has no key for that
 * animatable yet, Do also registers it on the action. Redo and Undo replay the values captured by
 * Do, so Do must run first.
 */
using System;
using System.Reflection;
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

namespace EntitiesUserFunctions.Commands
{
	/// <summary>
	/// Changes the component reference value in an constraint
	/// </summary>
	/// <seealso cref="EntitiesUserFunctions.ICommand" />
	public class SetConstraintComponentReferenceCommand : ICommand
	{
		#region Fields
		/// <summary>
		/// Filled from the layer in Do. Redo and Undo use it to add or remove the animatable
		/// reference.
		/// </summary>
		BaseLayer _layer;
		BaseAction _action;
		BaseConstraint _constraint;
		EntityComponent _entitycomponent;
		IConstraintComponentReference _componentReference;
		AnimatableComponent _animatable;

		/// <summary>
		/// True only when Do had to register the animatable on the action. Undo and Redo touch the
		/// action's references only in that case, so a key that already existed is never removed.
		/// </summary>
		bool _animatableKeyAdded;

		string _newcomponentpath;
		string _newanimatablekey;
		string _oldcomponentpath;
		string _oldanimatablekey;
		#endregion

        #region Public Properties

		public string doPath { get; }
		public string undoPath { get; }
		public object[] doValues { get; }
		public object[] undoValues { get; }
		#endregion

		/// <param name="componentReference"> Reference to an ConstraintComponent</param>
		/// <param name="entityComponent">EntityComponent that should reference other component </param>
		public SetConstraintComponentReferenceCommand(BaseLayer layer, BaseConstraint constraint, IConstraintComponentReference componentReference, EntityComponent entityComponent)
		{
			_layer = layer;
			_constraint = constraint;
			_entitycomponent = entityComponent;
			_componentReference = componentReference;
		}

		public SetConstraintComponentReferenceCommand(BaseLayer layer, BaseConstraint constraint, IConstraintComponentReference componentReference, Entity entity)
		{
			_layer = layer;
			_constraint = constraint;
			_componentReference = componentReference;
			// Looks up the component of the type the reference expects, so the entity must carry
			// one.
			_entitycomponent = entity.GetComponent(componentReference.GetComponentReferenceType());
			if (_entitycomponent == null)
			{
				throw new System.Exception("Entity is missing required component by componentReference");
			}
		}

		bool ConstraintContainsReference(BaseConstraint constraint, IConstraintComponentReference constraintComponentReference)
		{
			// Scans the constraint's public properties by reflection. A match needs a property
			// whose type, as reported by GetObjectType, is the reference's runtime type, and whose
			// value is this very instance, since == here compares object references.
			PropertyInfo[] properties = constraint.GetType().GetProperties();
			foreach (var v in properties)
			{
				if (v.GetObjectType() == constraintComponentReference.GetType())
				{
					if (v.GetValue(constraint) == constraintComponentReference)
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Do the command
		/// </summary>
		/// <returns></returns>
		public bool Do()
		{
			// Old values are read before any check, but nothing changes until all three checks
			// pass, so a Do that throws leaves the reference untouched.
			_oldcomponentpath = _componentReference.componentPath;
			_oldanimatablekey = _componentReference.animatableKey;
			_action = _layer.action;

			if (!ConstraintContainsReference(_constraint, _componentReference))
			{
				throw new System.Exception("ConstraintComponenetReference is not owned by Constraint ");
			}
			if (_action.GetConstraintById(_constraint.guid) == null)
			{
				throw new System.Exception("Constraint is not part of Action");
			}
			_animatable = _entitycomponent.entity.GetComponentInParent<AnimatableComponent>();
			if (_animatable == null)
			{
				throw new System.Exception("Animatable not found for " + _entitycomponent.Name);
			}
			_newcomponentpath = _animatable.GetPathForComponent(_entitycomponent);
			// An existing key is reused; otherwise the key given back by the lookup is registered
			// on the action together with the animatable.
			if (_layer.TryGetKeyForAnimatable(_animatable, out _newanimatablekey))
			{
				_animatableKeyAdded = false;
			}
			else
			{
				_action.AddReference(_newanimatablekey, _animatable);
				_animatableKeyAdded = true;
			}
			_componentReference.SetPath(_newanimatablekey, _newcomponentpath);

			return false;
		}

		/// <summary>
		/// Redo the command
		/// </summary>
		/// <returns></returns>
		public bool Redo()
		{
			_componentReference.SetPath(_newanimatablekey, _newcomponentpath);
			if (_animatableKeyAdded)
			{
				_action.AddReference(_newanimatablekey, _animatable);
			}
			return false;
		}
		/// <summary>
		/// Undoes the command
		/// </summary>
		/// <returns></returns>
		public bool Undo()
		{
			// Restores the old key and path before dropping any reference that Do added.
			_componentReference.SetPath(_oldanimatablekey, _oldcomponentpath);
			if (_animatableKeyAdded)
			{
				_action.RemoveReference(_newanimatablekey);
			}
			return false;
		}
	}

}
