using System;
using System.Linq.Expressions;
using System.Reflection;
using EntityTypes.ExposedDetails.Attributes;
using Entities.ExposedDetails.RootContainers;
using Entities.Helper;

namespace Entities.ExposedDetails.DetailContainers
{
    /// <summary>
    /// Class that represents a standard .Net class where we're not interested in any collection values.
    /// Collection values would be represented by 'ExposedArrayContainer'
    /// </summary>
    public class ExposedClassContainer : ExposedContainer
    {
        /// <summary>
        /// Can only be set by the member constructor; list items always stay expandable.
        /// </summary>
        public readonly bool isExpandable = true;
        
        public ExposedClassContainer(MemberInfo memberInfo, BaseExposedRootDetail rootDetail, ExposedContainer parentDetail, ExposedPropertyAttribute attribute) : base(memberInfo, rootDetail, parentDetail, attribute) 
        {
            propertyType = ExposedPropertyType.CONTAINER;
            isExpandable = attribute.isExpandable;
        }

        public ExposedClassContainer(int index, Type valueType, BaseExposedRootDetail rootDetail, ExposedContainer parentDetail, Func<object, string> listItemFriendlyNameMethod) : base(index, valueType, rootDetail, parentDetail, listItemFriendlyNameMethod) 
        {
            propertyType = ExposedPropertyType.CONTAINER;
        }

        /// <summary>
        /// Attempts to find detail under the provided 'memberName'
        /// </summary>
        public BaseExposedDetail FindDetail(string memberName) 
        {
            // Returns null when no nested detail has that name, and the first match when names
            // repeat.
            return nestedDetails.Find(x => x.memberName == memberName);
        }
        
        /// <summary>
        /// Attempts to find detail under the provided 'memberName'
        /// </summary>
        public DetailType FindDetail<DetailType>(string memberName) where DetailType : BaseExposedDetail
        {
            // Returns null when nothing matches; it throws when the match is of another detail
            // type.
            return (DetailType) nestedDetails.Find(x => x.memberName == memberName);
        }
    }
}
