/*
 * Exposed leaf for a member holding a ClipGroupReference, resolving guids against the world's clip
 * groups. A non-empty guid sets the group when the world finds it and otherwise stores only the
 * id. An empty guid clears the group, and GetElement reads the group back from the same reference
 * object.
 */
using Entities.Animation;
using Entities.Animation.ClipPlayer;
using EntityTypes.ExposedDetails.Attributes;
using Entities.ExposedDetails.RootContainers;
using System;
using System.Reflection;

namespace Entities.ExposedDetails.DetailContainers 
{
    public class ExposedClipGroupReference : BaseExposedSceneElementReference<ClipGroup> 
    {
        public ExposedClipGroupReference(MemberInfo memberInfo, BaseExposedRootDetail rootDetail, ExposedContainer parentDetail, ExposedPropertyAttribute attribute) : base(memberInfo, rootDetail, parentDetail, attribute) 
        {
            propertyType = ExposedPropertyType.CLIP_GROUP;
        }
        
        public ExposedClipGroupReference(int index, Type valueType, BaseExposedRootDetail rootDetail, ExposedContainer parentDetail, Func<object, string> listItemFriendlyNameMethod) : base(index, valueType, rootDetail, parentDetail, listItemFriendlyNameMethod) 
        {
            propertyType = ExposedPropertyType.CLIP_GROUP;
        }

        protected override void SetReference(Guid guid)
        {
            // The reference object is changed in place rather than replaced on the owner, so the
            // member's value must be a ClipGroupReference.
            ClipGroupReference clipGroupReference = ((ClipGroupReference)GetValue());
            if (guid != Guid.Empty) 
            {
                ClipGroup clipGroup = rootDetail.world.GetClipGroupByID(guid);
                if (clipGroup != null) 
                {
                    clipGroupReference.SetClipGroup(clipGroup);
                }
                else
                {
                    // When the world has no group with this guid, only the id is kept.
                    clipGroupReference.SetClipGroupID(guid);
                }
            }
            else
            {
                // Guid.Empty clears the group.
                clipGroupReference.SetClipGroup(null);
            }
        }

        public override ClipGroup GetElement()
        {
            return (GetValue() as ClipGroupReference).clipGroup;
        }
    }
}
