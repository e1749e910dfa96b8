/*
 * Exposed leaf for a member holding a ClipReference, shown to editors as TAKE. A non-empty guid is
 * looked up among the world's animation clips; a found clip is set on the reference, otherwise
 * only its id is stored, and an empty guid clears it. GetElement returns the clip the reference
 * currently holds.
 */
using Entities.Animation;
using EntityTypes.ExposedDetails.Attributes;
using Entities.ExposedDetails.RootContainers;
using Entities.Helper;
using System;
using System.Linq.Expressions;
using System.Reflection;

namespace Entities.ExposedDetails.DetailContainers 
{
    public class ExposedClipReference : BaseExposedSceneElementReference<BaseClip> 
    {
        public ExposedClipReference(MemberInfo memberInfo, BaseExposedRootDetail rootDetail, ExposedContainer parentDetail, ExposedPropertyAttribute attribute) : base(memberInfo, rootDetail, parentDetail, attribute) 
        {
            propertyType = ExposedPropertyType.TAKE;
        }
        
        public ExposedClipReference(int index, Type valueType, BaseExposedRootDetail rootDetail, ExposedContainer parentDetail, Func<object, string> listItemFriendlyNameMethod) : base(index, valueType, rootDetail, parentDetail, listItemFriendlyNameMethod) 
        {
            propertyType = ExposedPropertyType.TAKE;
        }

        protected override void SetReference(Guid guid)
        {
            // Changed in place, so the member's value must be a ClipReference.
            ClipReference clipReference = ((ClipReference)GetValue());
            if (guid != Guid.Empty) 
            {
                // Lookups are limited to AnimationClip, although GetElement returns the wider
                // BaseClip type.
                AnimationClip clip = rootDetail.world.GetAnimationClipByID(guid);
                if (clip != null) 
                {
                    clipReference.SetTake(clip);
                }
                else
                {
                    // No matching clip in the world, so only the id is recorded.
                    clipReference.SetTakeID(guid);
                }
            }
            else
            {
                clipReference.SetTake(null);
            }
        }

        public override BaseClip GetElement()
        {
            return (GetValue() as ClipReference).clip;
        }
    }
}
