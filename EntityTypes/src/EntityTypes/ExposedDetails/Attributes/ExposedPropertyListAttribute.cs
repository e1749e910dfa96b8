/*
 * List form of the exposed-property attribute, describing whether a list can be modified or
 * reordered, which item types it holds and the names of methods for adding an item and for naming
 * one. Every constructor ends in the Type[] constructor, and the single-type ones wrap their type
 * into a one-element array.
 */
using System;

namespace EntityTypes.ExposedDetails.Attributes
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class ExposedPropertyListAttribute : ExposedPropertyAttribute
    {
        /// <summary>
        /// These fields are readonly, so the values the constructor sets stay fixed for the
        /// attribute's lifetime.
        /// </summary>
        public readonly bool isModifiable = false;
        public readonly bool isReorderable = false;
        public readonly Type[] instanceTypes = null;
        public readonly string addMethodName = null;
        public readonly string listItemFriendlyNameMethodName = null;

        public ExposedPropertyListAttribute(string name, bool isModifiable, bool isReorderable, bool isExpandable, Type instanceType) 
            : this(name, isModifiable, isReorderable, isExpandable, new Type[]{instanceType})
        {}
        
        public ExposedPropertyListAttribute(string name, bool isModifiable, bool isReorderable, bool isExpandable, Type instanceType, string addMethodName = null, string listItemFriendlyNameMethodName = null)
            : this(name, isModifiable, isReorderable, isExpandable, new Type[]{instanceType}, addMethodName, listItemFriendlyNameMethodName)
        {}
        
        /// <summary>
        /// Short form: target is the list's item type, initializer the method that names an item.
        /// </summary>
        public ExposedPropertyListAttribute(string name, bool isModifiable = false, bool isReorderable = false, bool isExpandable = false, Type target = null, string initializer = null)
            : this(name, isModifiable, isReorderable, isExpandable, new Type[]{target}, null, initializer)
        {}

        public ExposedPropertyListAttribute(string name, bool isModifiable, bool isReorderable, bool isExpandable, Type[] instanceTypes, string addMethodName = null, string listItemFriendlyNameMethodName = null) : base(name, false, false)
        {
            this.isModifiable = isModifiable;
            this.isReorderable = isReorderable;
            // The base constructor was given false for this flag and the name unconverted, so this
            // assignment is what sets it, through the base class's protected setter.
            this.isExpandable = isExpandable;
            this.instanceTypes = instanceTypes;
            this.addMethodName = addMethodName;
            this.listItemFriendlyNameMethodName = listItemFriendlyNameMethodName;
        }
    }
}
