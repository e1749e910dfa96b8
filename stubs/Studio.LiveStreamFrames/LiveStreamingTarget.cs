// Stands in for the live-streaming library's list of targets (the plugins a stream is meant for).
// The stand-in sends one format to every target; the runtime's LiveStreamingHelper tells what each
// target supports.
namespace Studio.LiveStreamFrames
{
    public enum LiveStreamingTarget
    {
        Clipboard,
        Jalvorix2Face,
        Jalvorix2Human,
        JalvorixCore,
        JalvorixFreedriveCore,
        MidiNote,
        Network,
        UADAPI,
        UnrealEngine4,
        UnrealEngine5,
        UnrealEngine55ARSupport,
        VirtualCamera,
    }
}
