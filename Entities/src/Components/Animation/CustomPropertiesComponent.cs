/*
 * Holds an editable list of named custom properties on an entity. The list is looked up by name,
 * grown with float properties and shrunk from its end. Both add overloads create
 * FloatCustomProperty entries, so any other property type has to be added to the list directly.
 */
using Entities.Animation.CustomProperties;
using Entities.Abstractions.Generics;
using EntityTypes.ExposedDetails;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;

namespace Entities.Components.Animation
{
    public class CustomPropertiesComponent : EntityComponent, IHaveCustomProperties
    {
        [IgnoreMember]
        public override string FriendlyName => "Custom Properties";

        [Key("properties")]
        [ExposedProperty("Properties")]
        public readonly EventList<BaseCustomProperty> Properties = new EventList<BaseCustomProperty>();

        public BaseCustomProperty GetPropertyByName(string name)
        {
            // Names are compared with exact string equality, and nothing here stops two entries
            // from sharing a name.
            return Properties.Find(p => p.name == name);
        }

        [ExposedMethod]
        public void AddCustomProperty()
        {
            // Each call adds another entry named "new property", so repeated calls produce
            // duplicate names.
            Properties.Add(new FloatCustomProperty() { name = "new property" });
        }

        public void AddCustomProperty(string withname)
        {
            Properties.Add(new FloatCustomProperty() { name = withname });
        }

        [ExposedMethod]
        public void RemoveCustomProperty()
        {
            // Removes only the last entry, and does nothing when the list is empty.
            int c = Properties.Count;
            if (c > 0) Properties.RemoveAt(c - 1);
        }
    }
}
