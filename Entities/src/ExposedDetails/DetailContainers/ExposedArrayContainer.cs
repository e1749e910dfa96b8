/*
 * Base container for members backed by a collection, holding the flags and hooks an editor needs
 * to add, insert, move and remove items. Every mutation method here throws
 * NotImplementedException, so a subclass must override them to act on the real collection. Item
 * details live in nestedDetails and are read back by position with GetDetailAt.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Reflection;
using Entities.Animation.ClipPlayer;
using EntityTypes.ExposedDetails.Attributes;
using Entities.ExposedDetails.RootContainers;

namespace Entities.ExposedDetails.DetailContainers 
{
    /// <summary>
    /// This class specializes in containers whose underlying data is a collection/array of some sorts.
    /// This exposed detail has the ability to add and remove objects from that data collection.
    /// </summary>
    public class ExposedArrayContainer : ExposedContainer 
    {
        /// <summary>
        /// Both editing flags default to false, so a plain array container allows neither until a
        /// subclass turns them on.
        /// </summary>
        public bool isModifiable { get; protected set; } = false;
        public bool isReorderable { get; protected set; } = false;
        /// <summary>
        /// Unlike the editing flags, expansion defaults to true.
        /// </summary>
        public bool isExpandable { get; protected set; } = true;
        /// <summary>
        /// Types an editor may create new items from; null until a subclass supplies them.
        /// </summary>
        public IList<Type> instanceTypes { get; protected set; } = null;
        /// <summary>
        /// When a subclass sets this, adding an item goes through it instead of straight into the
        /// collection.
        /// </summary>
        public Action<object> addMethod { get; protected set; } = null;
        /// <summary>
        /// Produces the display label for a single item.
        /// </summary>
        public Func<object, string> listItemFriendlyNameMethod { get; protected set; } = null;

        public ExposedArrayContainer(MemberInfo memberInfo, BaseExposedRootDetail rootDetail, ExposedContainer parentDetail, ExposedPropertyAttribute attribute) : base(memberInfo, rootDetail, parentDetail, attribute) 
        {
            // Default label: the item's ToString, or the text "null" for a null item.
            listItemFriendlyNameMethod = listItem => listItem == null ? "null" : listItem.ToString();
            propertyType = ExposedPropertyType.CONTAINER;
        }
        
        /// <summary>
        /// Subclasses override these five methods; calling them on this class throws.
        /// </summary>
        public virtual void CreateAndAddInstanceOfType(Type type) 
        {
            throw new NotImplementedException("CreateAndAddInstanceOfType is not supported yet.");
        }

        public virtual void InsertInstanceAt(int index, object instance) 
        {
            throw new NotImplementedException("InsertInstanceAt is not supported yet.");
        }

        public virtual void AddInstance(object instance) 
        {
            throw new NotImplementedException("AddInstance is not supported yet.");
        }

        public virtual void Move(int from, int to) 
        {
            throw new NotImplementedException("Move is not supported yet.");
        }

        public virtual void RemoveInstanceAt(int index) 
        {
            throw new NotImplementedException("RemoveInstanceAt is not supported yet.");
        }

        public ExposedArrayContainer(int index, Type valueType, BaseExposedRootDetail rootDetail, ExposedContainer parentDetail, Func<object, string> listItemFriendlyNameMethod) : base(index, valueType, rootDetail, parentDetail, listItemFriendlyNameMethod) 
        {
            // List items are never modifiable.
            isModifiable = false;
            propertyType = ExposedPropertyType.CONTAINER;
        }

        public override void SetValue(object value) 
        {
            base.SetValue(value);
        }

        public override void Dispose() 
        {
            base.Dispose();
        }
        
        /// <summary>
        /// Casts by position, so a detail of another type throws InvalidCastException.
        /// </summary>
        public DetailType GetDetailAt<DetailType>(int index) where DetailType : BaseExposedDetail 
        {
            return (DetailType) nestedDetails[index];
        }
    }
}
