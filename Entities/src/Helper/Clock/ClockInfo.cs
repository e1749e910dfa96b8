/*
 * Values passed with each clock tick: seconds since start and seconds since the previous tick.
 */
namespace Entities.Helper.Clock
{
    public struct ClockInfo
    {
        public readonly float currentTime;
        public readonly float deltaTime;

        public ClockInfo(float inCurrentTime, float inDeltaTime)
        {
            currentTime = inCurrentTime;
            deltaTime = inDeltaTime;
        }
    }
}
