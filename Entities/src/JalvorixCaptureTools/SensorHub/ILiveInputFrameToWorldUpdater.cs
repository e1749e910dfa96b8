namespace Entities.JalvorixCaptureTools.SensorHub
{
    /// <summary>
    /// Builds the root entity for a device's frames and writes each frame into its live input
    /// component.
    /// </summary>
    public interface ILiveInputFrameToWorldUpdater<TComponent, TFrame>
    {
        Entity CreateLiveInputRoot(TFrame frame);

        TComponent UpdateFrameToWorld(Entity rootEntity, TFrame frame, TFrame definitionFrame);
    }
}
