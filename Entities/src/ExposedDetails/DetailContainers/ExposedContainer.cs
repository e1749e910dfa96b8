/*
 * Abstract base for details that hold child details rather than a single value. Children are kept
 * in nestedDetails, and subclasses fill and maintain it; the list container, for example, keeps it
 * in the same order as the collection items.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Entities.Abstractions.Events;
using Entities.Abstractions.Generics;
using EntityTypes.ExposedDetails.Attributes;
using Entities.ExposedDetails.RootContainers;

namespace Entities.ExposedDetails.DetailContainers 
{
    /// <summary>
    /// Base class that all containers inherit from.
    /// </summary>
    public abstract class ExposedContainer : BaseExposedDetail 
    {
        /// <summary>
        /// Readonly, so the list instance is never replaced and holders of it keep seeing the
        /// current children; only its contents change.
        /// </summary>
        public readonly EventList<BaseExposedDetail> nestedDetails = new EventList<BaseExposedDetail>();

        public ExposedContainer(MemberInfo memberInfo, BaseExposedRootDetail rootDetail, ExposedContainer parentDetail, ExposedPropertyAttribute attribute) : base(memberInfo, rootDetail, parentDetail, attribute) 
        {
        }
        
        public ExposedContainer(int index, Type valueType, BaseExposedRootDetail rootDetail, ExposedContainer parentDetail, Func<object, string> listItemFriendlyNameMethod) : base(index, valueType, rootDetail, parentDetail, listItemFriendlyNameMethod) 
        {
        }
    }
}
