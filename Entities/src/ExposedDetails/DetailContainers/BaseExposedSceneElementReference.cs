/*
 * Abstract leaf for an exposed member that refers to a scene element by its guid. Values arriving
 * as plain objects are turned into a Guid by parsing their string form, with null mapping to
 * Guid.Empty. Each subclass decides in SetReference how that guid is resolved and stored.
 * GetElement reads the referenced element back, optionally cast to a subtype.
 */
using EntityTypes.ExposedDetails.Attributes;
using Entities.ExposedDetails.RootContainers;
using Entities.Connection;
using System;
using System.Reflection;

namespace Entities.ExposedDetails.DetailContainers 
{
    public abstract class BaseExposedSceneElementReference<TElementType> : ExposedLeaf where TElementType : IHaveGuid 
    {
        protected BaseExposedSceneElementReference(MemberInfo memberInfo, BaseExposedRootDetail rootDetail, ExposedContainer parentDetail, ExposedPropertyAttribute attribute) : base(memberInfo, rootDetail, parentDetail, attribute) 
        {
            
        }
        
        protected BaseExposedSceneElementReference(int index, Type valueType, BaseExposedRootDetail rootDetail, ExposedContainer parentDetail, Func<object, string> listItemFriendlyNameMethod) : base(index, valueType, rootDetail, parentDetail, listItemFriendlyNameMethod) 
        {
        }
        
        /// <summary>
        /// Receives Guid.Empty when the reference is to be cleared.
        /// </summary>
        protected abstract void SetReference(Guid guid);


        public override bool IsReadOnly()=> false;
        
        public override void SetValue(object value)
        {
            // Parsing ToString accepts either a Guid or a guid string; any other text makes the
            // Guid constructor throw FormatException.
            SetReference(value == null? Guid.Empty : new Guid(value.ToString()));
        }

        public void SetValue(TElementType element) 
        {
            // A null element passes null down, which clears the reference.
            SetValue((object)element?.guid);
        }
        
        public abstract TElementType GetElement();

        public KElementSubType GetElement<KElementSubType>() where KElementSubType : TElementType
        {
            // An element of a different subtype throws InvalidCastException here.
            return (KElementSubType)GetElement();
        }
    }
}
