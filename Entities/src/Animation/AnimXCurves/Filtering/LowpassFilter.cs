/*
 * Smooths a stream of values exponentially, mixing each new sample with the previous output by a
 * caller-given weight.
 */
using System;

namespace Entities.Animation.AnimXCurves.Filtering
{
    public class LowpassFilter
    {
        private Boolean firstTime;
        private Double hatXPrev;

        public LowpassFilter()
        {
            firstTime = true;
        }

        public Double Last()
        {
            return hatXPrev;
        }

        public Double Filter(Double x, Double alpha)
        {
            var hatX = 0.0;
            // The first sample is returned unchanged to seed the state; afterwards alpha 0.25,
            // previous output 10 and input 20 give 12.5.
            if (firstTime)
            {
                firstTime = false;
                hatX = x;
            }
            else
                hatX = (alpha * x) + ((1.0 - alpha) * hatXPrev);

            hatXPrev = hatX;
            return hatX;
        }
    }
}
