/*
 * Abstract base for components that hold a visibility flag and a render mode. Both values are
 * serialized under their keys and exposed through properties that raise an event carrying the new
 * value.
 */
using MessagePack;
using System;

namespace Entities.Components
{
    [OnlyOne]
    public abstract class ViewObjectBaseComponent : EntityComponent
    {
        [Key("visible")]
        private bool _visible = true;

        public event EventHandler<bool> onVisibilityChanged;

        [IgnoreMember]
        public bool Visible
        {
            get => _visible;
            set
            {
                // The event fires on every assignment, even when the value does not change;
                // RenderMode's setter behaves the same way.
                _visible = value;
                onVisibilityChanged?.Invoke(this, value);
            }
        }

        [Key("rendermode")] 
        private EntityRenderMode _renderMode = EntityRenderMode.Mesh;

        /// <summary>
        /// This event will be fired when render mode changes in the viewObject component.
        /// </summary>
        public event EventHandler<EntityRenderMode> onRenderModeChanged;


        [IgnoreMember]
        public EntityRenderMode RenderMode
        {
            get => _renderMode;
            set
            {
                _renderMode = value;
                onRenderModeChanged?.Invoke(this, value);
            }
        }
    }
}
