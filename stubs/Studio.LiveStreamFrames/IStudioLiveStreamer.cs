// Stands in for the live-streaming library's streamer interface, which the host gets from
// StudioScene.GetStudioLiveStreamer to start and stop streaming.
namespace Studio.LiveStreamFrames
{
    public interface IStudioLiveStreamer
    {
        bool isStreaming { get; }

        /// <summary>
        /// Sends every following world frame to address:port over UDP; a running stream is
        /// pointed at the new destination.
        /// </summary>
        void StartStreaming(int port, string address = StudioFrameStreamer.DEFAULT_ADDRESS);

        void StopStreaming();
    }
}
