namespace Entities.Pipeline.Passes
{
    /// <summary>
    /// A component that draws debug gizmos. World.DrawGizmos calls OnGizmoDraw on every such
    /// component, with selected true when the component's entity is the selected one.
    /// </summary>
    public interface IGizmoPassHandler
    {
        void OnGizmoDraw(bool selected);
    }
}
