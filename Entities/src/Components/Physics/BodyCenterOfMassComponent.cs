/*
 * Combines a serialized list of references to center-of-mass components into one weight-averaged
 * world position, optionally limited to components whose entity names appear in a mask. After
 * deserialization each reference is resolved against the owning entity's world, and component id
 * changes are passed to the list so the stored ids stay current.
 */
using Entities.Components.Reference;
using MessagePack;
using System.Numerics;
using Entities.Physics;
using Serilog;
using System;

namespace Entities.Components.Physics
{
    public class BodyCenterOfMassComponent : EntityComponent, ICenterOfMassSource, IDeserializerHandler, IChangeComponentID
    {
        [Key("centersofmass")]
        internal ComponentList<ComponentReference<CenterOfMassComponent>> centersofmass { get; set; } = new ComponentList<ComponentReference<CenterOfMassComponent>>();

        [IgnoreMember] public override string FriendlyName => "Body Center of Mass";

        public Vector3 GetCenterOfMass()
        {
            Vector3 com = Vector3.Zero;
            float masses = 0;

            foreach (ComponentReference<CenterOfMassComponent> com_c in centersofmass)
            {
                masses += com_c.component.Weight;
                com += com_c.component.GetWorldPosition() * com_c.component.Weight;
            }

            // Each world position is weighted by its Weight; e.g. weights 1 and 3 at x=0 and x=4
            // give (0+12)/4, so x=3. With no entries, or a total weight of 0, the division yields
            // NaN.
            return com / masses;
        }

        public Vector3 GetCenterOfMass(params string[] mask)
        {
            Vector3 com = Vector3.Zero;
            float masses = 0;

            foreach (ComponentReference<CenterOfMassComponent> com_c in centersofmass)
            {
                string _name = com_c.component.entity.name;
                // A component is added once per matching mask entry, so a name repeated in the
                // mask counts that component twice.
                for (int j = 0; j < mask.Length; j++)
                {
                    if (mask[j] == _name)
                    {
                        masses += com_c.component.Weight;
                        com += com_c.component.GetWorldPosition() * com_c.component.Weight;
                    }
                }
            }

            return com / masses;
        }

        public void OnDeserialize()
        {
            if (centersofmass != null)
                foreach (ComponentReference<CenterOfMassComponent> c in centersofmass)
                {
                    if (c == null)
                        continue;

                    // Null entries are skipped, and each reference is resolved against the world
                    // of this component's entity.
                    c.Deserialize(entity?.world);
                }
        }

        public void ChangeComponentID(Guid oldId, Guid newId)
        {
            centersofmass?.Internal_UpdateId(oldId, newId); 
        }
    }
}
