/*
 * Groups three float curves into one 3D vector curve. Each write is split into X, Y and Z and sent
 * to the channels in that order, and each read rebuilds a Vector3 from the three channels at the
 * same time or index. Key type, timing, key count, buffer count and timestamp curve are read from
 * channel x alone, so the channels stay aligned only while every key-changing call goes through
 * this class. The explicit IAnimationCurve members unbox object values to Vector3, turn ITime
 * ticks into TimeLong, and then call the typed overloads. MessagePack restores the values array
 * and path through the private constructor.
 */
using EntityMathematics.Extensions;
using EntityTypes;
using MessagePack;
using System;
using System.Numerics;

namespace Entities.Animation.AnimXCurves
{
    /// <summary>
    /// A 3D vector curve stored as three parallel float curves for x, y and z, with x as the
    /// reference for shared properties.
    /// </summary>
    [MessagePackObject]
    public class Vector3Curve : IAnimationCurve
    {
        /// <summary>
        /// Serialized at key 1 with path at key 2, unlike the rotation curve which uses keys 0 and
        /// 1; changing these breaks existing data.
        /// </summary>
        [Key(1)] public readonly FloatCurve[] values = new FloatCurve[NUMBER_OF_CHANNELS];
        /// <summary>
        /// Fixes the length of the values array and is reported by channelCount; the x, y and z
        /// accessors assume indices 0 to 2.
        /// </summary>
        public const int NUMBER_OF_CHANNELS = 3;
        [Key(2)]
        public string path { get; private set; }
        /// <summary>
        /// The container and all three channels get the same path, so a lookup by path finds the
        /// same string on any component.
        /// </summary>
        public void SetPath(string newPath)
        {
            path = newPath;
            x.SetPath(newPath);
            y.SetPath(newPath);
            z.SetPath(newPath);
        }
        [IgnoreMember]
        public FloatCurve x => values[0];
        [IgnoreMember]
        public FloatCurve y => values[1];
        [IgnoreMember]
        public FloatCurve z => values[2];
        /// <summary>
        /// The constructors create every channel with the same key type, so reading it from x
        /// stands for the whole curve.
        /// </summary>
        [IgnoreMember]
        public CurveKeyType keyType => x.keyType;
        [IgnoreMember]
        public bool IsSampled => x.IsSampled;

        public Type GetTimeType() { return typeof(TimeLong); }
        public Type GetValueType() { return typeof(Vector3); }
        /// <summary>
        /// The container always reports channel 0; the per-component indices 0, 1 and 2 are stored
        /// on the float curves by the constructors.
        /// </summary>
        [IgnoreMember]
        public int channel { get => 0; }
        [IgnoreMember]
        public int channelCount { get => NUMBER_OF_CHANNELS; }
        /// <summary>
        /// Indexes the array directly, so an index outside 0 to 2 throws IndexOutOfRangeException.
        /// </summary>
        public IAnimationCurve GetChannelCurve(int index) => values[index];
        [IgnoreMember]
        public IAnimationCurve timestampCurve => x.timestampCurve;
        [IgnoreMember]
        [Obsolete("Do not rely on serialized hashcodes! Use isTimestampCurveAssigned instead.")]
        public int timestampCurvePath => x.timestampCurvePath;
        [IgnoreMember]
        public bool IsTimestampCurveAssigned => x.IsTimestampCurveAssigned;
        /// <summary>
        /// Taken from the first channel, which relies on all three holding the same number of keys.
        /// </summary>
        [IgnoreMember]
        public int keyCount => values[0].keyCount;

        /// <summary>
        /// Sampling rate, duration, start and end all come from x; Allocate and the constructors
        /// pass the same timing to each channel.
        /// </summary>
        [IgnoreMember]
        public double samplingRate => x.samplingRate;
        [IgnoreMember]
        public TimeLong duration => x.duration;
        [IgnoreMember]
        public TimeLong startTime => x.startTime;
        [IgnoreMember]
        public TimeLong endTime => x.endTime;

        /// <summary>
        /// The array entries stay null here until MessagePack fills them, so x, y and z must not be
        /// used before deserialization completes.
        /// </summary>
        [SerializationConstructor]
        private Vector3Curve() { }
        /// <summary>
        /// Builds each channel with only a key count and key type, and tags it with its index
        /// through an object initializer.
        /// </summary>
        public Vector3Curve(
            int numberOfKeys, CurveKeyType keyType,
            bool allocateOnlyCapacity = false,
            int resizeAlignment = 1)
        {
            for (int chn = 0; chn < NUMBER_OF_CHANNELS; ++chn)
            {
                values[chn] = new FloatCurve(
                    numberOfKeys, keyType,
                    allocateOnlyCapacity, resizeAlignment) { channel = chn };
            }
        }
        /// <summary>
        /// Same as the constructor above, but also passes a start time and a sampling rate, which
        /// defaults to 100 keys per second.
        /// </summary>
        public Vector3Curve(
            int numberOfKeys, CurveKeyType keyType,
            TimeLong offsetStartTime, double samplingRate = 100.0,
            bool allocateOnlyCapacity = false,
            int resizeAlignment = 1)
        {
            for (int chn = 0; chn < NUMBER_OF_CHANNELS; ++chn)
            {
                values[chn] = new FloatCurve(
                    numberOfKeys, keyType, offsetStartTime, samplingRate,
                    allocateOnlyCapacity, resizeAlignment) { channel = chn };
            }
        }
        
        /// <summary>
        /// Builds a SMALL curve that starts at zero, runs at 100 keys per second and has a resize
        /// alignment of 4.
        /// </summary>
        public static Vector3Curve Small(
            int numberOfKeys = 0,
            bool allocateOnlyCapacity = false,
            int resizeAlignment = 4)
            => new Vector3Curve(numberOfKeys, CurveKeyType.SMALL, TimeLong.zero,
                100.0, allocateOnlyCapacity, resizeAlignment);
        /// <summary>
        /// Builds a SAMPLED curve with a start time and rate chosen by the caller.
        /// </summary>
        public static Vector3Curve Sampled(
            int numberOfKeys, TimeLong startTime, double samplingRate,
            bool allocateOnlyCapacity = false,
            int resizeAlignment = 4)
            => new Vector3Curve(numberOfKeys, CurveKeyType.SAMPLED, startTime, samplingRate,
                allocateOnlyCapacity, resizeAlignment);

        /// <summary>
        /// Sized to match first because CopyFrom only copies when key count and sampling rate
        /// agree.
        /// </summary>
        public IAnimationCurve Copy()
        {
            var copy = new Vector3Curve(keyCount, keyType, startTime, samplingRate);
            copy.CopyFrom(this);
            return copy;
        }

        /// <summary>
        /// Unlike the rotation curve, samplingRate has no default here.
        /// </summary>
        public void Allocate(
            int numberOfKeys, TimeLong offsetStartTime, double samplingRate,
            bool allocateOnlyCapacity = false)
        {
            for (int chn = 0; chn < NUMBER_OF_CHANNELS; ++chn) 
                values[chn].Allocate(numberOfKeys, offsetStartTime, samplingRate, allocateOnlyCapacity);
        }

        /// <summary>
        /// An object that is not a boxed Vector3 throws on the cast before any channel changes; the
        /// returned index comes from x.
        /// </summary>
        int IAnimationCurve.AddKey(TimeLong time, object value)
        {
            var vector3Value = (Vector3)value;
            var index = x.AddKey(time, vector3Value.X);
            y.AddKey(time, vector3Value.Y);
            z.AddKey(time, vector3Value.Z);
            return index;
        }

        public void Clear()
        {
            x.Clear();
            y.Clear();
            z.Clear();
        }

        /// <summary>
        /// Applied to every channel so key times stay aligned across components.
        /// </summary>
        public void AddKeyTime(int index, TimeLong time)
        {
            x.AddKeyTime(index, time);
            y.AddKeyTime(index, time);
            z.AddKeyTime(index, time);
        }

        /// <summary>
        /// Adds each component of the offset to the value already stored at that index, for example
        /// (1,0,0) shifts only x.
        /// </summary>
        public void AddKeyValue(int index, Vector3 offset)
        {
            x.AddKeyValue(index, offset.X);
            y.AddKeyValue(index, offset.Y);
            z.AddKeyValue(index, offset.Z);
        }

        /// <summary>
        /// No normalization, since each component is independent.
        /// </summary>
        public Vector3 Evaluate(TimeLong time)
        {
            return new Vector3(x.Evaluate(time), y.Evaluate(time), z.Evaluate(time));
        }

        /// <summary>
        /// With isAdditive, a result of (1,2,3) plus a sample of (0.5,0,-1) gives (1.5,2,2);
        /// without it, result becomes the sample.
        /// </summary>
        public void Evaluate(ref Vector3 result, TimeLong time, bool isAdditive = false)
        {
            result.X = isAdditive ? result.X + x.Evaluate(time) : x.Evaluate(time);
            result.Y = isAdditive ? result.Y + y.Evaluate(time) : y.Evaluate(time);
            result.Z = isAdditive ? result.Z + z.Evaluate(time) : z.Evaluate(time);
        }

        /// <summary>
        /// Key times are kept equal across channels, so x alone answers.
        /// </summary>
        public TimeLong GetKeyTime(int index)
        {
            return x.GetKeyTime(index);
        }

        /// <summary>
        /// Reads the three components at the same index, so the index must be valid in every
        /// channel.
        /// </summary>
        public Vector3 GetKeyValue(int index)
        {
            return new Vector3(x.GetKeyValue(index), y.GetKeyValue(index), z.GetKeyValue(index));
        }

        /// <summary>
        /// Same additive rule as the ref Evaluate, but reads stored keys instead of interpolating.
        /// </summary>
        public void GetKeyValue(ref Vector3 result, int index, bool isAdditive = false)
        {
            result.X = isAdditive ? result.X + x.GetKeyValue(index) : x.GetKeyValue(index);
            result.Y = isAdditive ? result.Y + y.GetKeyValue(index) : y.GetKeyValue(index);
            result.Z = isAdditive ? result.Z + z.GetKeyValue(index) : z.GetKeyValue(index);
        }

        /// <summary>
        /// Marks every channel dirty so none keeps stale data.
        /// </summary>
        public void SetDirty()
        {
            x.SetDirty();
            y.SetDirty();
            z.SetDirty();
        }

        /// <summary>
        /// Passes the other curve to each channel so that all three drop their references to it.
        /// </summary>
        public void ClearReferences(IAnimationCurve otherCurve)
        {
            x.ClearReferences(otherCurve);
            y.ClearReferences(otherCurve);
            z.ClearReferences(otherCurve);
        }

        /// <summary>
        /// Runs after MessagePack has filled the values array, and lets each channel finish its own
        /// setup.
        /// </summary>
        public void Deserialize()
        {
            x.Deserialize();
            y.Deserialize();
            z.Deserialize();
        }

        /// <summary>
        /// Unlike the explicit interface AddKey, this one returns no index.
        /// </summary>
        public void AddKey(TimeLong time, Vector3 value)
        {
            x.AddKey(time, value.X);
            y.AddKey(time, value.Y);
            z.AddKey(time, value.Z);
        }
        /// <summary>
        /// Writes the same time and each component at one index in all three channels.
        /// </summary>
        public void SetKey(int index, TimeLong time, Vector3 value)
        {
            x.SetKey(index, time, value.X);
            y.SetKey(index, time, value.Y);
            z.SetKey(index, time, value.Z);
        }
        /// <summary>
        /// Forwards the same index, time and component to each channel's SetKeyGrow, so all three
        /// grow or fail alike.
        /// </summary>
        public void SetKeyGrow(int index, TimeLong time, Vector3 value)
        {
            x.SetKeyGrow(index, time, value.X);
            y.SetKeyGrow(index, time, value.Y);
            z.SetKeyGrow(index, time, value.Z);
        }
        public void SetKeyTime(int index, TimeLong time)
        {
            x.SetKeyTime(index, time);
            y.SetKeyTime(index, time);
            z.SetKeyTime(index, time);
        }
        public void SetKeyValue(int index, Vector3 value)
        {
            x.SetKeyValue(index, value.X);
            y.SetKeyValue(index, value.Y);
            z.SetKeyValue(index, value.Z);
        }
        /// <summary>
        /// Same as the by-value overload; passing by ref avoids copying the vector.
        /// </summary>
        public void SetKeyValue(int index, ref Vector3 value)
        {
            x.SetKeyValue(index, value.X);
            y.SetKeyValue(index, value.Y);
            z.SetKeyValue(index, value.Z);
        }

        /// <summary>
        /// Reported from x only; HasBuffer is the check that covers all channels.
        /// </summary>
        [IgnoreMember]
        public int bufferKeyCount => x.bufferKeyCount;
        /// <summary>
        /// A partly buffered curve counts as having no buffer.
        /// </summary>
        public bool HasBuffer()
        {
            return x.HasBuffer() && y.HasBuffer() && z.HasBuffer();
        }
        /// <summary>
        /// Store, restore, swap and clear each act on all three channels in x, y, z order, so the
        /// buffers stay in step.
        /// </summary>
        public void StoreBuffer()
        {
            x.StoreBuffer();
            y.StoreBuffer();
            z.StoreBuffer();
        }
        public void RestoreFromBuffer(int numberOfFrames)
        {
            x.RestoreFromBuffer(numberOfFrames);
            y.RestoreFromBuffer(numberOfFrames);
            z.RestoreFromBuffer(numberOfFrames);
        }
        public void SwapBuffer()
        {
            x.SwapBuffer();
            y.SwapBuffer();
            z.SwapBuffer();
        }
        public void ClearBuffer()
        {
            x.ClearBuffer();
            y.ClearBuffer();
            z.ClearBuffer();
        }
        /// <summary>
        /// Returns with result unchanged if any channel lacks a buffer; with isAdditive the
        /// buffered components are added to result, otherwise they overwrite it.
        /// </summary>
        public void GetBufferKeyValue(ref Vector3 result, int index, bool isAdditive)
        {
            // Leaves result unchanged when the buffer check fails.
            if (!HasBuffer()) return;
            // One KeyInfo is reused; only its value is read after each channel fills it.
            KeyInfo keyInfo = new KeyInfo();

            x.GetBufferKeyInfo(ref keyInfo, index);
            result.X = isAdditive ? result.X + keyInfo.value : keyInfo.value;

            y.GetBufferKeyInfo(ref keyInfo, index);
            result.Y = isAdditive ? result.Y + keyInfo.value : keyInfo.value;

            z.GetBufferKeyInfo(ref keyInfo, index);
            result.Z = isAdditive ? result.Z + keyInfo.value : keyInfo.value;
        }

        /// <summary>
        /// Returns false with no change for any other curve type; unlike CopyFrom, it does not
        /// first check key count or sampling rate.
        /// </summary>
        public bool AssignFrom(IAnimationCurve src)
        {
            if (src is Vector3Curve vector3Curve)
            {
                x.AssignFrom(vector3Curve.x);
                y.AssignFrom(vector3Curve.y);
                z.AssignFrom(vector3Curve.z);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Fails before the type check when key count or sampling rate differ.
        /// </summary>
        public bool CopyFrom(IAnimationCurve src)
        {
            // Exact double comparison, so rates of 30.0 and 29.999 count as different and nothing
            // is copied.
            if (keyCount != src.keyCount ||
                samplingRate != src.samplingRate)
                return false;
            if (src is Vector3Curve vector3Curve)
            {
                x.CopyFrom(vector3Curve.x);
                y.CopyFrom(vector3Curve.y);
                z.CopyFrom(vector3Curve.z);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Boxes the Vector3 result for callers that use the interface.
        /// </summary>
        object IAnimationCurve.Evaluate(ITime time)
        {
            return Evaluate(new TimeLong(time.GetTicks()));
        }
        /// <summary>
        /// Unboxing a null or non-Vector3 result throws; the updated vector is boxed back into
        /// result.
        /// </summary>
        void IAnimationCurve.Evaluate(ref object result, ITime time, bool isAdditive)
        {
            var resultValue = (Vector3)result;
            Evaluate(ref resultValue, new TimeLong(time.GetTicks()), isAdditive);
            result = resultValue;
        }
        void IAnimationCurve.SetKeyValue(int index, object value)
        {
            SetKeyValue(index, (Vector3)value);
        }
        void IAnimationCurve.AddKeyValue(int index, object offset)
        {
            AddKeyValue(index, (Vector3)offset);
        }
        object IAnimationCurve.GetKeyValue(int index)
        {
            return GetKeyValue(index);
        }
        void IAnimationCurve.GetKeyValue(ref object result, int index, bool isAdditive)
        {
            var resultValue = (Vector3)result;
            GetKeyValue(ref resultValue, index, isAdditive);
            result = resultValue;
        }
        /// <summary>
        /// Every channel is trimmed at the same time so key counts stay equal.
        /// </summary>
        public void TrimEnd(TimeLong time)
        {
            x.TrimEnd(time);
            y.TrimEnd(time);
            z.TrimEnd(time);
        }

        /// <summary>
        /// All three channels move the key at this index to the new time.
        /// </summary>
        public void MoveKey(int index, TimeLong newTime)
        {
            x.MoveKey(index, newTime);
            y.MoveKey(index, newTime);
            z.MoveKey(index, newTime);
        }

        /// <summary>
        /// Uses only x's key times, which match the other channels.
        /// </summary>
        public int GetNearestIndex(TimeLong time)
        {
            return x.GetNearestIndex(time);
        }

        /// <summary>
        /// Starts as true, so the return value is always true.
        /// </summary>
        public bool RemoveKeyAt(int index)
        {
            // The OR starts from true, so the channel results never change the return value.
            var result = true;
            result |= x.RemoveKeyAt(index);
            result |= y.RemoveKeyAt(index);
            result |= z.RemoveKeyAt(index);
            return result;
        }

        public void ShrinkToCount()
        {
            x.ShrinkToCount();
            y.ShrinkToCount();
            z.ShrinkToCount();
        }

        /// <summary>
        /// Every channel is told separately; each call should be matched by EndChanges, which also
        /// covers all three.
        /// </summary>
        public void BeginChanges()
        {
            x.BeginChanges();
            y.BeginChanges();
            z.BeginChanges();
        }

        public void EndChanges()
        {
            x.EndChanges();
            y.EndChanges();
            z.EndChanges();
        }

        /// <summary>
        /// All three channels share the one timestamp curve, which is why the timestamp properties
        /// read only from x.
        /// </summary>
        public void SetTimestampCurve(IAnimationCurve curve)
        {
            x.SetTimestampCurve(curve);
            y.SetTimestampCurve(curve);
            z.SetTimestampCurve(curve);
        }
    }
}
