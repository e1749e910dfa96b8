/*
 * Time value readable and writable as seconds, milliseconds, ticks or frames, at the default rate
 * or a given TimeFrameRate. MessagePack union tags 0 and 1 pick Time or TimeLong.
 */
using MessagePack;

namespace EntityTypes
{
	[Union(0, typeof(Time))]
	[Union(1, typeof(TimeLong))]
	public interface ITime
	{
				float GetSeconds();

				double GetSecondsDouble();

				void SetSeconds(float seconds);

				void SetSecondsDouble(double seconds);

				void SetMilliseconds(long milliseconds);

				double GetMillisecondsDouble();

				int GetMilliseconds();

				int GetFrame();

				int GetFrame(TimeFrameRate customRate);

				float GetFramePrecise();

				void SetFrame(int frames);

				void SetFrame(int frames, TimeFrameRate customRate);

				void SetFramePrecise(float frames);

				long GetTicks();

				void SetTicks(long ticks);
	}
}
