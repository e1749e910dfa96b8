/*
 * Event data for a component property change: an integer Key, the component, the property name and
 * a value typed as object, all set only by the constructor.
 */
namespace Entities.Events
{
    using System;
    public class ComponentPropertyChangedEvent : EventArgs
    {
        public int Key { get; private set; }

        public Components.EntityComponent Component { get; private set; }

        public string PropertyName { get; private set; }

        public object Value { get; private set; }

        public ComponentPropertyChangedEvent(int key, Components.EntityComponent component, string propertyName, object value)
        {
            Key = key;
            Component = component;
            PropertyName = propertyName;
            Value = value;
        }
    }
}
