/*
 * Abstract base for details that hold a single value rather than child details; it adds nothing to
 * BaseExposedDetail and only forwards both constructors. The member-based constructor serves
 * fields or properties described by an attribute, while the index-based one serves items inside a
 * list container.
 */
using System;
using System.Reflection;
using EntityTypes.ExposedDetails.Attributes;
using Entities.ExposedDetails.RootContainers;
using Entities.Helper;

namespace Entities.ExposedDetails.DetailContainers 
{
    /// <summary>
    /// Base class for all leaf classes that are not containers.
    /// </summary>
    public abstract class ExposedLeaf : BaseExposedDetail 
    {
        public ExposedLeaf(MemberInfo memberInfo, BaseExposedRootDetail rootDetail, ExposedContainer parentDetail, ExposedPropertyAttribute attribute) : base(memberInfo, rootDetail, parentDetail, attribute) 
        {
        }
        
        public ExposedLeaf(int index, Type valueType, BaseExposedRootDetail rootDetail, ExposedContainer parentDetail, Func<object, string> listItemFriendlyNameMethod) : base(index, valueType, rootDetail, parentDetail, listItemFriendlyNameMethod) 
        {
        }
    }
}
