namespace Entities.JalvorixCaptureTools.InputFrameBuffers
{
    /// <summary>
    /// Result of the last attempt to update a live input component from a buffer.
    /// </summary>
    public enum LiveInputFrameBufferStatus
    {
        NO_FRAMES,
        MISSING_DEFINITION_FRAME,
        OK
    }
}
