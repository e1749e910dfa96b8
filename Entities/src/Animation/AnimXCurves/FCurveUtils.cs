using System;
using System.Numerics;
using Entities.Animation.Actions;
using Entities.Helper;
using EntityMathematics;
using EntityTypes;

namespace Entities.Animation.AnimXCurves
{
    /// <summary>
    /// Helpers that add keys to curves, with optional blending toward the last key and removal of
    /// repeated values.
    /// </summary>
    public static class FCurveUtils
    {
        /// <summary>
        /// fraction 1 means the new value is taken as is; smaller values blend from the last key
        /// toward it.
        /// </summary>
        public class AddKeyOptions
        {
            public readonly TimeLong timeStamp;
            public readonly int timeStampIndex;
            public bool skipKeyReducer { get; set; }
            public readonly double fraction = 1;

            public AddKeyOptions(TimeLong timeStamp, int timeStampIndex, bool skipKeyReducer = false, double fraction =1)
            {
                this.timeStamp = timeStamp;
                this.timeStampIndex = timeStampIndex;
                this.skipKeyReducer = skipKeyReducer;
                this.fraction = fraction;
            }
        }

        /// <summary>
        /// With fraction 0.25, a last key of 0 and a new value of 4, the stored value is 1.
        /// Blending is skipped on an empty curve.
        /// </summary>
        public static void AddKeyEx(this QuaternionCurve curve, Quaternion value, AddKeyOptions options)
        {
            Quaternion addValue = value;
            if (options.fraction < 1.0 && curve.keyCount > 0)
            {
                Quaternion lastValue = curve.GetKeyValue(curve.keyCount - 1);
                addValue = Quaternion.Lerp(lastValue, value, (float)options.fraction);
            }

            // Sampled curves place keys by index; the key reducer is used only on curves with free
            // key times.
            if (curve.IsSampled)
            {
                curve.SetKeyGrow(options.timeStampIndex, options.timeStamp, addValue);
            }
            else if (options.skipKeyReducer)
            {
                curve.AddKey(options.timeStamp, addValue);
            }
            else
            {
                ConstKeyReducer.AddKeyWithTest(curve, addValue, options.timeStamp);
            }
        }

        public static void AddKeyEx(this MatrixCurve curve, Matrix4x4 value, AddKeyOptions options)
        {
            Matrix4x4 addValue = value;
            if (options.fraction < 1.0 && curve.keyCount > 0)
            {
                Matrix4x4 lastValue = curve.GetKeyValue(curve.keyCount - 1);
                addValue = Matrix4x4.Lerp(lastValue, value, (float)options.fraction);
            }

            if (curve.IsSampled)
            {
                curve.SetKeyGrow(options.timeStampIndex, options.timeStamp, addValue);
            }
            else if (options.skipKeyReducer)
            {
                curve.AddKey(options.timeStamp, addValue);
            }
            else
            {
                ConstKeyReducer.AddKeyWithTest(curve, addValue, options.timeStamp);
            }
        }


        public static void AddKeyEx(this Vector3Curve curve, Vector3 value, AddKeyOptions options)
        {
            Vector3 addValue = value;
            if (options.fraction < 1.0 && curve.keyCount > 0)
            {
                Vector3 lastValue = curve.GetKeyValue(curve.keyCount - 1);
                addValue = Vector3.Lerp(lastValue, value, (float)options.fraction);
            }

            if (curve.IsSampled)
            {
                curve.SetKeyGrow(options.timeStampIndex, options.timeStamp, addValue);
            }
            else if (options.skipKeyReducer)
            {
                curve.AddKey(options.timeStamp, addValue);
            }
            else
            {
                ConstKeyReducer.AddKeyWithTest(curve, addValue, options.timeStamp);
            }
        }

        public static void AddKeyEx(this FloatCurve curve, float value, AddKeyOptions options)
        {
            float addValue = value;
            if (options.fraction < 1.0 && curve.keyCount > 0)
            {
                float lastValue = curve.GetKeyValue(curve.keyCount - 1);
                addValue = Mathf.Lerp(lastValue, value, (float)options.fraction);
            }

            if (curve.IsSampled)
            {
                curve.SetKeyGrow(options.timeStampIndex, options.timeStamp, addValue);
            }
            else if (options.skipKeyReducer)
            {
                curve.AddKey(options.timeStamp, addValue);
            }
            else
            {
                ConstKeyReducer.AddKeyWithTest(curve, addValue, options.timeStamp);
            }
        }

        /// <summary>
        /// Bools are stored as 1 or 0 in a float curve.
        /// </summary>
        public static void AddKeyEx(this FloatCurve curve, bool value, AddKeyOptions options)
        {
            curve.AddKeyEx(value ? 1.0f : 0.0f, options);
        }

        /// <summary>
        /// Acts as a toggle at currentTime: a new value adds a key, a different value edits it, and
        /// the same value removes it.
        /// </summary>
        public static void AddNewEditOrRemoveExistingKey(string target, string reference,
            TimeAction action, float value, TimeLong currentTime)
        {
            //add the changes to the new Constraint Tracking layer
            if (!action.TryGetFCurve(reference, target, out var fCurve))
            {
                // Create custom curve to track changes.
                fCurve = FCurveFactory.CreateDefaultCurveForType(typeof(float), CurveKeyType.SMALL, 0, TimeLong.zero, 100,
                    false, 1);
                action.AddFCurve(reference, target, fCurve);
            }

            //check if a key was added, change its value, or remove it
            int nearestKeyIndex = fCurve.GetNearestIndex(currentTime);

            // The nearest key counts only when its time equals currentTime exactly; otherwise a
            // new key is added.
            if (nearestKeyIndex >= 0 && fCurve.GetKeyTime(nearestKeyIndex) == currentTime)
            {
                // same value - remove
                if ((float) fCurve.GetKeyValue(nearestKeyIndex) == value)
                {
                    fCurve.RemoveKeyAt(nearestKeyIndex);
                }
                else
                {
                    // same key - change value
                    fCurve.SetKeyValue(nearestKeyIndex, value);
                }
            }
            else
            {
                // key does not exist yet - create value
                fCurve.AddKey(currentTime, value);
            }

            // Make sure time range is updated later
            action.fCurves.RequestTimeRangeUpdate();
        }

        /**
         * Add a bool value and if the bool hasn't changed, increase its lifetime instead
         */
        public static void AddBoolCurveKey(FloatCurve footCurve, TimeLong time, bool value, bool useConstKeyReducer = true)
        {
            // Keeps a run of equal values to two keys: the first one and the one that is moved
            // along. Example: false at 0 and false at 1, then adding false at 2 moves the second
            // key to 2.
            bool spawnNewKeyFrame = true;
            if (useConstKeyReducer && footCurve.keyCount>1 && !footCurve.IsSampled) //we are in key-key mode and need to do some reduction
            {
                //time is only changed on last keyframe.
                if (footCurve.GetKeyBoolValue(footCurve.keyCount-1) == value && footCurve.GetKeyBoolValue(footCurve.keyCount-2) == value)//check if there are at least three key sof same value causing the time to be updated
                {
                    footCurve.SetKeyTime(footCurve.keyCount - 1, time);
                    spawnNewKeyFrame = false;

                }
            }

            if (spawnNewKeyFrame)
            {
                // Adding a second key at the same time as the only key would clash, so its value
                // is overwritten instead.
                if (footCurve.keyCount==1 && footCurve.GetKeyTime(0)==time) //if the curve was adjusted to constant over full time, adjust the value instead or error will occue
                {
                    footCurve.SetKeyValue(0,value?1.0f:0.0f); 
                }
                else
                {
                    footCurve.AddKey(time, value ? 1f : 0f);
                }
            }

        }
        

        /// <summary>
        /// The reducer is used only when it is asked for and the curve is not sampled.
        /// </summary>
        public static void AddLinearFloatCurveKey(FloatCurve curve, TimeLong time, float value, bool useConstKeyReducer = false)
        {
            if (!useConstKeyReducer || curve.IsSampled)
            {
                curve.AddKey(time, value);
            }
            else
            {
                ConstKeyReducer.AddKeyWithTest(curve, value, time);
            }
        }

        public static void AddLinearIntCurveKey(FloatCurve curve, TimeLong time, int value, bool useConstKeyReducer = false)
        {
            if (!useConstKeyReducer || curve.IsSampled)
            {
                curve.AddKey(time, value);
            }
            else
            {
                ConstKeyReducer.AddKeyWithTest(curve, value, time);
            }
        }

        public static void AddLinearVector3CurveKey(Vector3Curve curve, TimeLong time, Vector3 value,
            bool useConstKeyReducer = false)
        {
            if (!useConstKeyReducer || curve.IsSampled)
            {
                curve.AddKey(time, value);
            }
            else
            {
                ConstKeyReducer.AddKeyWithTest(curve, value, time);
            }
        }

        public static void AddLinearQuaternionCurveKey(QuaternionCurve curve, TimeLong time, Quaternion value,
            bool useConstKeyReducer = false)
        {
            if (!useConstKeyReducer || curve.IsSampled)
            {
                curve.AddKey(time, value);
            }
            else
            {
                ConstKeyReducer.AddKeyWithTest(curve, value, time);
            }
        }

        /**
         * The sampling rate is estimated by the maximum number of keys per timestep.
         * The window is always 1s, so this should result in the Sample rate in Hz.
         */
        public static double CalculateSamplingRate(ReadOnlySpan<double> keyTimes)
        {
            // Fewer than two keys give no rate, and 0 is returned.
            if (keyTimes.Length < 2)
                return 0;

            double samplingRate = 0;
            int counter = 1;
            double start = keyTimes[0];
            // The window is capped at 1 s, or at the last key time when that is smaller.
            double window = Math.Min(1, keyTimes[keyTimes.Length - 1]);
            for (int i = 1; i < keyTimes.Length; i++)
            {
                double current = keyTimes[i];
                // Once per second we wan't to check the number of keys. We need duration too, since we are only
                // counting the keys, and not the duration between them.
                // Every key frame needs the previous one to calculate the duration, so we start counting at 1.
                var duration = current - start;
                // Example: keys every 0.1 s from 0 to 1.0 give counter 10 at a duration of 1.0, so
                // the rate is 10. Rounding in the times can push the check on to the next key.
                if (duration >= window && counter > 0)
                {
                    var currentRate = counter / duration;
                    // The highest rate across all windows is kept.
                    samplingRate = samplingRate <= 0 ? currentRate : Math.Max(samplingRate, currentRate);
                    start = current;
                    counter = 0;
                }

                counter++;
            }

            return samplingRate;
        }
    }
}
