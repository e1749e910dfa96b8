/*
 * Extension methods say which kinds of tracking data, and whether retargeting, each live-streaming
 * target accepts, so callers can check a target before sending to it. Each method is a switch that
 * names every target it knows. Face data is refused only by Clipboard. Hand and body data are
 * accepted by every listed target. Any target without a case throws NotImplementedException, so a
 * new enum value needs a case in all four methods. LiveForwarderOptions carries one forwarding
 * flag, which is off by default.
 */
using System;
using NotImplementedException = System.NotImplementedException;

using Studio.LiveStreamFrames;
using Studio.LiveStreamFrames.Structs;

namespace StudioRuntimes.LiveStreaming
{
	/// <summary>
	/// A new instance leaves doStreamOnlyPairedLiveInput false, so callers must set it explicitly
	/// to turn it on.
	/// </summary>
	public class LiveForwarderOptions
	{
		public bool doStreamOnlyPairedLiveInput = false;
	}

	public static class LiveStreamingHelper
	{
		/// <summary>
		/// Example: LiveStreamingTarget.Clipboard.SupportsFaceData() returns false, while
		/// UnrealEngine5.SupportsFaceData() returns true.
		/// </summary>
		public static bool SupportsFaceData(this LiveStreamingTarget plugin)
		{
			switch (plugin)
			{
				case LiveStreamingTarget.VirtualCamera: return true;
				case LiveStreamingTarget.MidiNote: return true;
				case LiveStreamingTarget.UADAPI: return true;
				case LiveStreamingTarget.Clipboard: return false;
				case LiveStreamingTarget.Network: return true;
				case LiveStreamingTarget.UnrealEngine4: return true;
				case LiveStreamingTarget.UnrealEngine5: return true;
				case LiveStreamingTarget.Jalvorix2Face: return true;
				case LiveStreamingTarget.Jalvorix2Human: return true;
				case LiveStreamingTarget.JalvorixCore: return true;
				case LiveStreamingTarget.JalvorixFreedriveCore: return true;
				case LiveStreamingTarget.UnrealEngine55ARSupport: return true;
				// Any value without a case reaches this line, including integers cast to the enum,
				// so the caller gets an exception rather than a guessed answer.
				default: throw new NotImplementedException($"Target not implemented '{plugin}'");
			}
		}

		/// <summary>
		/// Every listed target returns true. The switch still makes an unlisted target throw
		/// instead of being silently treated as supported.
		/// </summary>
		public static bool SupportsHandData(this LiveStreamingTarget plugin)
		{
			switch (plugin)
			{
				case LiveStreamingTarget.VirtualCamera: return true;
				case LiveStreamingTarget.MidiNote: return true;
				case LiveStreamingTarget.UADAPI: return true;
				case LiveStreamingTarget.Clipboard: return true;
				case LiveStreamingTarget.Network: return true;
				case LiveStreamingTarget.UnrealEngine4: return true;
				case LiveStreamingTarget.UnrealEngine5: return true;
				case LiveStreamingTarget.Jalvorix2Face: return true;
				case LiveStreamingTarget.Jalvorix2Human: return true;
				case LiveStreamingTarget.JalvorixCore: return true;
				case LiveStreamingTarget.JalvorixFreedriveCore: return true;
				case LiveStreamingTarget.UnrealEngine55ARSupport: return true;
				default: throw new NotImplementedException($"Target not implemented '{plugin}'");
			}
		}

		/// <summary>
		/// Same table as hand data: true for every listed target, and an exception for anything
		/// else.
		/// </summary>
		public static bool SupportsBodyData(this LiveStreamingTarget plugin)
		{
			switch (plugin)
			{
				case LiveStreamingTarget.VirtualCamera: return true;
				case LiveStreamingTarget.MidiNote: return true;
				case LiveStreamingTarget.UADAPI: return true;
				case LiveStreamingTarget.Clipboard: return true;
				case LiveStreamingTarget.Network: return true;
				case LiveStreamingTarget.UnrealEngine4: return true;
				case LiveStreamingTarget.UnrealEngine5: return true;
				case LiveStreamingTarget.Jalvorix2Face: return true;
				case LiveStreamingTarget.Jalvorix2Human: return true;
				case LiveStreamingTarget.JalvorixCore: return true;
				case LiveStreamingTarget.JalvorixFreedriveCore: return true;
				case LiveStreamingTarget.UnrealEngine55ARSupport: return true;
				default: throw new NotImplementedException($"Target not implemented '{plugin}'");
			}
		}

		/// <summary>
		/// This gates a processing feature rather than a data stream; an unknown target fails the
		/// same way as in the data checks.
		/// </summary>
		public static bool SupportsRetargeting(this LiveStreamingTarget plugin)
		{
			switch (plugin)
			{
				case LiveStreamingTarget.VirtualCamera: return true;
				case LiveStreamingTarget.MidiNote: return true;
				// Only VirtualCamera, MidiNote, JalvorixFreedriveCore and UnrealEngine55ARSupport
				// support retargeting.
				case LiveStreamingTarget.UADAPI: return false;
				case LiveStreamingTarget.Clipboard: return false;
				case LiveStreamingTarget.Network: return false;
				case LiveStreamingTarget.UnrealEngine4: return false;
				case LiveStreamingTarget.UnrealEngine5: return false;
				case LiveStreamingTarget.Jalvorix2Face: return false;
				case LiveStreamingTarget.Jalvorix2Human: return false;
				case LiveStreamingTarget.JalvorixCore: return false;
				case LiveStreamingTarget.JalvorixFreedriveCore: return true;
				case LiveStreamingTarget.UnrealEngine55ARSupport: return true;
				default: throw new NotImplementedException($"Target not implemented '{plugin}'");
			}
		}
	}
}
