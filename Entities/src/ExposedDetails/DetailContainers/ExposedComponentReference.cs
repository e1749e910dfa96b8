/*
 * Exposed leaf for a member holding a component reference, resolving guids against the world's
 * components. When the attribute names a custom setter method, the looked-up component and the
 * guid are passed to that method on the owning object, and the reference value is left untouched.
 * Otherwise the IComponentReference from GetValue is updated in place: its BaseComponent is set
 * when the world finds the component, only its id is updated when it does not, and an empty guid
 * clears it.
 */
using Entities.Components;
using Entities.Components.Reference;
using EntityTypes.ExposedDetails.Attributes;
using Entities.ExposedDetails.RootContainers;
using Entities.Helper;
using System;
using System.Linq.Expressions;
using System.Reflection;

namespace Entities.ExposedDetails.DetailContainers 
{
    public class ExposedComponentReference : BaseExposedSceneElementReference<EntityComponent> 
    {
        /// <summary>
        /// Set only by the member-based constructor; list items always take the reference path.
        /// </summary>
        public Action<EntityComponent, Guid> customSetter { get; protected set; } = null;
        
        public ExposedComponentReference(MemberInfo memberInfo, BaseExposedRootDetail rootDetail, ExposedContainer parentDetail, ExposedPropertyAttribute attribute) : base(memberInfo, rootDetail, parentDetail, attribute) 
        {
            propertyType = ExposedPropertyType.COMPONENT;
            if (attribute.customSetter != null)
            {
                // GetMethod matches a public method by name on the member's declaring type;
                // GetOwner is called each time the setter runs.
                MethodInfo customSetterInfo = memberInfo.DeclaringType.GetMethod(attribute.customSetter);
                customSetter = (component, guid) => customSetterInfo.Invoke(GetOwner(), new object[] { component, guid });  
            }
        }

        public ExposedComponentReference(int index, Type valueType, BaseExposedRootDetail rootDetail, ExposedContainer parentDetail, Func<object, string> listItemFriendlyNameMethod) : base(index, valueType, rootDetail, parentDetail, listItemFriendlyNameMethod) 
        {
            propertyType = ExposedPropertyType.COMPONENT;
        }

        protected override void SetReference(Guid guid)
        {
            if (customSetter != null)
            {
                if (guid != Guid.Empty) 
                {
                    // The lookup may return null; the custom setter gets the guid either way.
                    EntityComponent component = rootDetail.world.GetComponentByID(guid);
                    customSetter.Invoke(component, guid);
                }
                else
                {
                    customSetter.Invoke(null, Guid.Empty);
                }
            }
            else
            {
                // Changed in place, so the member's value must implement IComponentReference.
                IComponentReference componentReference = ((IComponentReference)GetValue());
                if (guid != Guid.Empty) 
                {
                    EntityComponent component = rootDetail.world.GetComponentByID(guid);
                    if (component != null) 
                    {
                        componentReference.BaseComponent = component;
                    }
                    else
                    {
                        // Component not found in the world: only the stored id is updated.
                        componentReference.External_UpdateId(guid);
                    }
                }
                else
                {
                    componentReference.BaseComponent = null;
                }
            }
        }

        public override EntityComponent GetElement()
        {
            return (GetValue() as IComponentReference).BaseComponent;
        }
    }
}
