/*
 * Merges the key times of every curve in a TimeAction into one sequence of seconds and yields each
 * distinct time once. Each curve keeps a cursor that starts at -1. Every round finds the smallest
 * pending next-key time and advances every curve whose next key matches it. The output is
 * ascending only if each curve's keys are.
 */
namespace Entities.Enumerators
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using Entities.Animation.Actions;
	using Entities.Animation.Curves;
	using EntityTypes;

	public class TimeActionFrameEnumerator : IEnumerable<float>
	{
		TimeAction action;

		public TimeActionFrameEnumerator(TimeAction action)
		{
			this.action = action;
		}

		public IEnumerator<float> GetEnumerator()
		{
			bool areThereAnyKeys = false;
			// The cursor starts at -1 so that the first pending key is index 0. The flag is set
			// inside ConvertAll, so an action whose curves all have zero keys yields nothing.
			// Example: keys [0,1] and [1,2] give 0 (first advances), 1 (both advance), 2.
			List<(TimeCurve Curve, int keyCount, int currentIndex)> curves = action.curves.GetAllCurves().ConvertAll(x => {
				areThereAnyKeys |= (x.keyCount > 0);
				return (x, x.keyCount, -1);
			});

			if (areThereAnyKeys)
			{
				// Starting from float.MinValue keeps the first real timestamp from being taken as
				// a repeat.
				float previousTimeStamp = float.MinValue;
				while(FindNextTimeStamp(curves, out float timestamp))
				{
					// Drops a time within 0.00001 of the one just produced. For example, a curve
					// with keys [1,1] gives 1 on two rounds in a row, and only the first is
					// yielded.
					if(!AreFloatsEqual(previousTimeStamp, timestamp))
						yield return timestamp;
					previousTimeStamp = timestamp;
				}
			}
		}

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

		bool FindNextTimeStamp(List<(TimeCurve Curve, int keyCount, int currentIndex)> curves, out float timestamp)
		{
			float nextTime = float.MaxValue;
			bool areAnyKeysPending = false;
			for (int i = 0; i < curves.Count; i++)
			{
				var (curve, keyCount, currentIndex) = curves[i];
				if (currentIndex + 1 < keyCount)
				{
					areAnyKeysPending = true;

					Time time = (Time) curve.GetKeyAt(currentIndex + 1).GetTime();
					nextTime = Math.Min(nextTime, time.GetSeconds());
				}
			}

			// When no curve has a key left, the -1 written to timestamp is never used, because the
			// caller stops on false.
			if (!areAnyKeysPending)
			{
				timestamp = -1f;
				return false;
			}

			for (int i = 0; i < curves.Count; i++)
			{
				var (curve, keyCount, currentIndex) = curves[i];
				if (currentIndex + 1 < keyCount)
				{
					if (AreFloatsEqual((float)(Time) curve.GetKeyAt(currentIndex + 1).GetTime(), nextTime))
					{
						curves[i] = (curve, keyCount, currentIndex + 1);
					}
				}
			}
			timestamp = nextTime;
			return true;
		}

		bool AreFloatsEqual(float v1, float v2)
		{
			return Math.Abs(v1 - v2) < 0.00001f;
		}
	}
}
