/*
 * Bit flags naming which playback fields changed, combinable, e.g. IsPlaying | CurrentTime = 3.
 */
using System;

namespace EntityTypes.CommandApiTypes
{
	[Flags]
	public enum CommandAPIPlaybackChange
	{
		None = 0,
		IsPlaying = 1 << 0,
		CurrentTime = 1 << 1,
		GoToFirstFrame = 1 << 2,
		GoToLastFrame = 1 << 3,
		PlaybackSpeed = 1 << 4,

		/// <summary>
		/// Alternate names sharing the same bits.
		/// </summary>
		PlayingState = IsPlaying,
		Frame = CurrentTime,
		FirstFrame = GoToFirstFrame,
		LastFrame = GoToLastFrame
	}
}
