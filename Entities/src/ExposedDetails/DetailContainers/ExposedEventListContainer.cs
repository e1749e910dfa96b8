/*
 * Array container for members backed by an IEventList, which both edits the list and keeps the
 * nested item details in step with it. Settings from an ExposedPropertyListAttribute (editing
 * flags, allowed instance types, an add method and a label method) are copied at construction. The
 * container subscribes to the list's add, remove and move events, moves that subscription whenever
 * SetValue replaces the list, and drops it on Dispose. Each event inserts, removes or reorders the
 * matching nested detail and renumbers the index of the ones that shift.
 */
using System;
using System.Reflection;
using Entities.Abstractions.Events;
using Entities.Abstractions.Generics;
using EntityTypes.ExposedDetails.Attributes;
using Entities.ExposedDetails.RootContainers;

namespace Entities.ExposedDetails.DetailContainers 
{
    /// <summary>
    /// This class specializes in lists of objects. Using this container, new items can be added and removed from the underlying collection.
    /// </summary>
    public class ExposedEventListContainer : ExposedArrayContainer 
    {
        /// <summary>
        /// When false, no events are subscribed, so changes to the list do not update
        /// nestedDetails.
        /// </summary>
        private bool isListening;

        public ExposedEventListContainer(MemberInfo memberInfo, BaseExposedRootDetail rootDetail, ExposedContainer parentDetail, ExposedPropertyAttribute attribute, bool addListeners = true) : base(memberInfo, rootDetail, parentDetail, attribute) 
        {
            isListening = addListeners;

            // Any other attribute type keeps the base defaults, including the ToString label.
            if (attribute is ExposedPropertyListAttribute listAttribute) 
            {
                isModifiable = listAttribute.isModifiable;
                isReorderable = listAttribute.isReorderable;
                isExpandable = listAttribute.isExpandable;
                instanceTypes = listAttribute.instanceTypes;
                if (listAttribute.addMethodName != null) 
                {
                    MethodInfo addMethodInfo = memberInfo.DeclaringType.GetMethod(listAttribute.addMethodName);
                    // Invoked on the owner fetched at call time, with the new item as its only
                    // argument.
                    addMethod = obj => addMethodInfo.Invoke(GetOwner(), new []{obj});
                }

                if (listAttribute.listItemFriendlyNameMethodName != null) 
                {
                    // The label method is looked up on each item's runtime type at every call, so
                    // items of different types can each supply one; an item without it, or a null
                    // item, is labelled "null".
                    listItemFriendlyNameMethod = listItem => {
                        if (listItem == null) return "null";
                        MethodInfo listItemFriendlyNameInfo = listItem.GetType().GetMethod(listAttribute.listItemFriendlyNameMethodName);
                        if (listItemFriendlyNameInfo == null) return "null";
                        return (string)listItemFriendlyNameInfo.Invoke(listItem, null);
                    };
                } 
                else 
                {
                    listItemFriendlyNameMethod = listItem => listItem == null ? "null" : listItem.ToString();
                }
            }
            
            AddListeners();
        }
        
        public override void CreateAndAddInstanceOfType(Type type) 
        {
            // Activator.CreateInstance needs a public parameterless constructor on the type.
            object instance = Activator.CreateInstance(type);
            // Goes through AddInstance so a custom add method also applies to created items.
            AddInstance(instance);
        }
        
        public override void InsertInstanceAt(int index, object instance) 
        {
            IEventList list = (IEventList) GetValue();
            // A null list makes insertion a no-op.
            list?.Insert(index, instance);
        }

        public override void AddInstance(object instance) 
        {
            if (addMethod != null)
            {
                addMethod.Invoke(instance);
            }
            else
            {
                IEventList list = (IEventList)GetValue();
                list.Add(instance);
            }
        }

        public override void Move(int from, int to) 
        {
            IEventList list = (IEventList)GetValue();
            // A null list makes the move a no-op.
            list?.MoveObject(from, to);
        }

        public override void RemoveInstanceAt(int index)
        {
            var list = (IEventList)GetValue();
            list.RemoveAt(index);
        }

        /// <summary>
        /// The list-item form has no attribute, so flags, instance types and add method keep their
        /// base defaults.
        /// </summary>
        public ExposedEventListContainer(int index, Type valueType, BaseExposedRootDetail rootDetail, ExposedContainer parentDetail, Func<object, string> listItemFriendlyNameMethod, bool addListeners = true) : base(index, valueType, rootDetail, parentDetail, listItemFriendlyNameMethod) 
        {
            isListening = addListeners;
            AddListeners();
        }

        public override void SetValue(object value) 
        {
            // Unsubscribe from the old list before the value changes and subscribe to the new one
            // after, so a replaced list no longer drives this container's details.
            RemoveListeners();
            base.SetValue(value);
            AddListeners();
        }

        public override void Dispose() 
        {
            base.Dispose();
            RemoveListeners();
        }

        private void AddListeners() 
        {
            if (isListening) 
            {
                IEventList listEvent = (IEventList)GetValue();
                if (listEvent != null) 
                {
                    listEvent.onObjectAddedAt += EventListOnObjectAddedAt;
                    listEvent.onObjectRemovedAt += EventListOnObjectRemovedAt;
                    listEvent.onObjectMoved += EventListOnObjectMove;
                }
            }
        }

        private void RemoveListeners() 
        {
            if (isListening) 
            {
                IEventList listEvent = (IEventList)GetValue();
                if (listEvent != null) 
                {
                    listEvent.onObjectAddedAt -= EventListOnObjectAddedAt;
                    listEvent.onObjectRemovedAt -= EventListOnObjectRemovedAt;
                    listEvent.onObjectMoved -= EventListOnObjectMove;
                }
            }
        }
        
        /// <summary>
        /// Later details shift down one place; removing index 1 from [A,B,C] leaves C's detail at
        /// position 1, so its index drops from 2 to 1.
        /// </summary>
        private void EventListOnObjectRemovedAt(object sender, EventArgsObjectIndex<object> e) 
        {
            nestedDetails.RemoveAt(e.index);
            for (int i = e.index; i < nestedDetails.Count; i++)
            {
                nestedDetails[i].index--;
            }
        }

        private void EventListOnObjectAddedAt(object sender, EventArgsObjectIndex<object> e) 
        {
            // The new detail is created with index e.index, then each detail after it moves up
            // one; inserting at 0 into [A,B] moves A's index to 1 and B's to 2.
            nestedDetails.Insert(e.index, ExposedPropertyFactory.GetListItem(e.value, e.index, rootDetail, this, listItemFriendlyNameMethod));
            for (int i = e.index + 1; i < nestedDetails.Count; i++)
            {
                nestedDetails[i].index++;
            }
        }
        
        private void EventListOnObjectMove(object sender, EventArgsMovedObject<object> e) 
        {
            int previousIndex = e.previousIndex;
            int nextIndex = e.nextIndex;
            // A move shifts every item between the two positions, so each index is rewritten from
            // its position instead of being adjusted.
            nestedDetails.MoveObject(previousIndex, nextIndex);

            for (int i = 0; i < nestedDetails.Count; i++)
            {
                nestedDetails[i].index = i;
            }
        }
    }
}
