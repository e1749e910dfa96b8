/*
 * Exposed leaf for a member holding an action reference, resolving guids against the world's live
 * actions. When the member's attribute names a custom setter method, the looked-up action and the
 * guid go to that method on the owning object, and the reference value is not touched. Otherwise
 * the reference object returned by GetValue is updated in place: with the live action when one is
 * found, or with only the guid when none is live.
 */
using Entities.Animation.Actions;
using EntityTypes.ExposedDetails.Attributes;
using Entities.ExposedDetails.RootContainers;
using System;
using System.Reflection;
using Entities.Helper;

namespace Entities.ExposedDetails.DetailContainers 
{
    public class ExposedActionReference : BaseExposedSceneElementReference<BaseAction> 
    {
        /// <summary>
        /// Assigned only by the member-based constructor, so list items always use the reference
        /// path.
        /// </summary>
        public Action<BaseAction, Guid> customSetter { get; protected set; } = null;
        
        public ExposedActionReference(MemberInfo memberInfo, BaseExposedRootDetail rootDetail, ExposedContainer parentDetail, ExposedPropertyAttribute attribute) : base(memberInfo, rootDetail, parentDetail, attribute) 
        {
            propertyType = ExposedPropertyType.ACTION;
            if (attribute.customSetter != null)
            {
                // GetMethod matches a public method by name on the type that declares the member.
                MethodInfo customSetterInfo = memberInfo.DeclaringType.GetMethod(attribute.customSetter);
                // GetOwner is called on every invocation, so the setter always targets the current
                // owner rather than the one present at construction.
                customSetter = (action, guid) => customSetterInfo.Invoke(GetOwner(), new object[] { action, guid });  
            }
        }
        
        public ExposedActionReference(int index, Type valueType, BaseExposedRootDetail rootDetail, ExposedContainer parentDetail, Func<object, string> listItemFriendlyNameMethod) : base(index, valueType, rootDetail, parentDetail, listItemFriendlyNameMethod) 
        {
            propertyType = ExposedPropertyType.ACTION;
        }

        protected override void SetReference(Guid guid)
        {
            if (customSetter != null)
            {
                if (guid != Guid.Empty) 
                {
                    // The lookup can return null; the custom setter still receives the guid
                    // alongside it.
                    BaseAction action = rootDetail.world.GetLiveActionByID(guid);
                    customSetter.Invoke(action, guid);
                }
                else
                {
                    customSetter.Invoke(null, Guid.Empty);
                }
            }
            else
            {
                // The reference is changed in place, so the member's value must implement
                // IActionReference.
                IActionReference actionReference = ((IActionReference)GetValue());
                if (guid != Guid.Empty)
                {
                    BaseAction action = rootDetail.world.GetLiveActionByID(guid);
                    if (action != null)
                    {
                        actionReference.SetBaseAction(action);
                    }
                    else
                    {
                        // With no live action for the guid, only the id is stored on the
                        // reference.
                        actionReference.SetActionID(guid);
                    }
                }
                else
                {
                    actionReference.SetBaseAction(null);
                }
            }
        }

        public override BaseAction GetElement()
        {
            return (GetValue() as IActionReference).GetBaseAction();
        }
    }
}
