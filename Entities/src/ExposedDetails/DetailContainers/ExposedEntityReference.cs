/*
 * Exposed leaf for a member holding an EntityReference, resolving guids against the world's
 * entities. A non-empty guid sets the entity when the world finds it and otherwise updates only
 * the stored id. An empty guid clears the entity, and GetElement reads it back from the same
 * reference object.
 */
using Entities.Components.Reference;
using EntityTypes.ExposedDetails.Attributes;
using Entities.ExposedDetails.RootContainers;
using System;
using System.Linq.Expressions;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace Entities.ExposedDetails.DetailContainers 
{
    public class ExposedEntityReference : BaseExposedSceneElementReference<Entity> 
    {
        public ExposedEntityReference(MemberInfo memberInfo, BaseExposedRootDetail rootDetail, ExposedContainer parentDetail, ExposedPropertyAttribute attribute) : base(memberInfo, rootDetail, parentDetail, attribute) 
        {
            propertyType = ExposedPropertyType.ENTITY;
        }
        
        public ExposedEntityReference(int index, Type valueType, BaseExposedRootDetail rootDetail, ExposedContainer parentDetail, Func<object, string> listItemFriendlyNameMethod) : base(index, valueType, rootDetail, parentDetail, listItemFriendlyNameMethod) 
        {
            propertyType = ExposedPropertyType.ENTITY;
        }

        protected override void SetReference(Guid guid)
        {
            // Changed in place, so the member's value must be an EntityReference.
            EntityReference entityReference = ((EntityReference)GetValue());
            if (guid != Guid.Empty) {
                Entity entity = rootDetail.world.GetEntityByID(guid);
                if (entity != null) 
                {
                    entityReference.entity = entity;
                }
                else
                {
                    // Entity not found in the world: only the id is updated.
                    entityReference.External_UpdateId(guid);
                }
            }
            else
            {
                // Guid.Empty clears the entity.
                entityReference.entity = null;
            }
        }

        public override Entity GetElement()
        {
            return (GetValue() as EntityReference).entity;
        }
    }
}
