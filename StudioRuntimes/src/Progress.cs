/*
 * Two progress reporters map each reported value to offset + scale × value before the base
 * System.Progress hands it to the handler. This lets a sub-step report 0–1 while the handler sees
 * a slice of the overall range.
 */
using StudioRuntimes.Syncing;
using System;

namespace StudioRuntimes
{
	public class Progress : System.Progress<float>
	{
		private readonly float _offset;
		private readonly float _scale;

		public Progress(Action<float> handler, float offset = 0, float scale = 1) : base(handler)
		{
			_offset = offset;
			_scale = scale;
		}

		protected override void OnReport(float value)
		{
			// With offset 0.5 and scale 0.5, a report of 0.4 reaches the handler as 0.7.
			base.OnReport(_offset + _scale * value);
		}
	}

	public class SyncProgress : System.Progress<SyncProgressEventArgs>
	{
		private readonly float _offset;
		private readonly float _scale;

		public SyncProgress(Action<SyncProgressEventArgs> handler, float offset = 0, float scale = 1) : base(handler)
		{
			_offset = offset;
			_scale = scale;
		}

		protected override void OnReport(SyncProgressEventArgs e)
		{
			var percent = _offset + _scale * e.Percent;
			// The title passes through unchanged, and only the percent is rescaled.
			var args = new SyncProgressEventArgs(e.Title, percent);

			base.OnReport(args);
		}
	}
}
