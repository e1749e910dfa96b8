/*
 * Bundles four FloatCurve channels into one IAnimationCurve, holding the X, Y, Z and W components
 * of a Quaternion. Nearly every mutating call goes to all four channels in the same order, which
 * keeps them aligned so that a key index means the same time in each. On that basis, key type, key
 * count, timing and sampling rate are read from the X channel alone. Evaluation samples each
 * channel separately and normalizes the combined quaternion, while the key accessors return the
 * raw components. The interface members that take boxed objects unbox a Quaternion and hand off to
 * the typed overloads.
 */
using EntityMathematics.Extensions;
using EntityTypes;
using MessagePack;
using System;
using System.Numerics;

namespace Entities.Animation.AnimXCurves
{
    [MessagePackObject]
    public class QuaternionCurve : IAnimationCurve
    {
        /// <summary>
        /// Slots 0 to 3 map to x, y, z and w. The initializer only creates four null slots, and the
        /// public constructors fill each slot with its own FloatCurve.
        /// </summary>
        [Key(0)] public readonly FloatCurve[] values = new FloatCurve[NUMBER_OF_CHANNELS];
        public const int NUMBER_OF_CHANNELS = 4;
        [Key(1)]
        public string path { get; private set; }
        /// <summary>
        /// Sets the path on the composite and on every channel, so all five report the same path.
        /// </summary>
        public void SetPath(string newPath)
        {
            path = newPath;
            x.SetPath(newPath);
            y.SetPath(newPath);
            z.SetPath(newPath);
            w.SetPath(newPath);
        }
        [IgnoreMember]
        public FloatCurve x => values[0];
        [IgnoreMember]
        public FloatCurve y => values[1];
        [IgnoreMember]
        public FloatCurve z => values[2];
        [IgnoreMember]
        public FloatCurve w => values[3];
        /// <summary>
        /// Read from X only, which works because the constructors give every channel the same key
        /// type.
        /// </summary>
        [IgnoreMember]
        public CurveKeyType keyType => x.keyType;
        [IgnoreMember]
        public bool IsSampled => x.IsSampled;
        public Type GetTimeType() { return typeof(TimeLong); }
        public Type GetValueType() { return typeof(Quaternion); }
        [IgnoreMember]
        public int channel { get => 0; }
        [IgnoreMember]
        public int channelCount { get => NUMBER_OF_CHANNELS; }
        /// <summary>
        /// Index must be 0 to 3, otherwise the array access throws.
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
        /// The key count of channel 0 stands for all channels, since every add, set and remove is
        /// applied to each of them; IsEmpty relies on this count.
        /// </summary>
        [IgnoreMember]
        public int keyCount => values[0].keyCount;
        public bool IsEmpty()
        {
            return keyCount == 0;
        }

        [IgnoreMember]
        public double samplingRate => x.samplingRate;
        [IgnoreMember]
        public TimeLong duration => x.duration;
        [IgnoreMember]
        public TimeLong startTime => x.startTime;
        [IgnoreMember]
        public TimeLong endTime => x.endTime;

        /// <summary>
        /// Builds no channels itself; the values slots stay as the field initializer left them.
        /// </summary>
        [SerializationConstructor]
        private QuaternionCurve() { }
        public QuaternionCurve(
            int numberOfKeys, CurveKeyType keyType,
            bool allocateOnlyCapacity = false,
            int resizeAlignment = 1)
        {
            // Each channel gets the same size, key type and resize settings plus its own channel
            // index, so later per-channel calls stay index-aligned.
            for (int chn = 0; chn < NUMBER_OF_CHANNELS; ++chn)
            {
                values[chn] = new FloatCurve(
                    numberOfKeys, keyType,
                    allocateOnlyCapacity, resizeAlignment) { channel = chn };
            }
        }
        public QuaternionCurve(
            int numberOfKeys, CurveKeyType keyType,
            TimeLong startTime, double samplingRate = 100.0,
            bool allocateOnlyCapacity = false,
            int resizeAlignment = 1)
        {
            for (int chn = 0; chn < NUMBER_OF_CHANNELS; ++chn)
            {
                values[chn] = new FloatCurve(
                    numberOfKeys, keyType, startTime, samplingRate,
                    allocateOnlyCapacity, resizeAlignment) { channel = chn };
            }
        }

        /// <summary>
        /// Factory for a SMALL-key curve starting at TimeLong.zero at a sampling rate of 100, with
        /// a default resize alignment of 4.
        /// </summary>
        public static QuaternionCurve Small(
            int numberOfKeys = 0,
            bool allocateOnlyCapacity = false,
            int resizeAlignment = 4)
            => new QuaternionCurve(numberOfKeys, CurveKeyType.SMALL, TimeLong.zero,
                100.0, allocateOnlyCapacity, resizeAlignment);
        public static QuaternionCurve Sampled(
            int numberOfKeys, TimeLong startTime, double samplingRate,
            bool allocateOnlyCapacity = false,
            int resizeAlignment = 4)
            => new QuaternionCurve(numberOfKeys, CurveKeyType.SAMPLED, startTime, samplingRate,
                allocateOnlyCapacity, resizeAlignment);

        /// <summary>
        /// Sizes the new curve with this curve's key count, key type, start and sampling rate
        /// first, because CopyFrom refuses any source whose key count or sampling rate differ.
        /// </summary>
        public IAnimationCurve Copy()
        {
            var copy = new QuaternionCurve(keyCount, keyType, startTime, samplingRate);
            copy.CopyFrom(this);
            return copy;
        }

        public void Allocate(
            int numberOfKeys, TimeLong offsetStartTime, double samplingRate = 100.0,
            bool allocateOnlyCapacity = false)
        {
            for (int chn = 0; chn < NUMBER_OF_CHANNELS; ++chn)
            {
                values[chn].Allocate(numberOfKeys, offsetStartTime, samplingRate, allocateOnlyCapacity);
            }
        }

        /// <summary>
        /// Adds the key to every channel but returns only the index reported by X.
        /// </summary>
        int IAnimationCurve.AddKey(TimeLong time, object value)
        {
            var quatValue = (Quaternion)value;
            var index = x.AddKey(time, quatValue.X);
            y.AddKey(time, quatValue.Y);
            z.AddKey(time, quatValue.Z);
            w.AddKey(time, quatValue.W);
            return index;
        }

        public void Clear()
        {
            x.Clear();
            y.Clear();
            z.Clear();
            w.Clear();
        }

        /// <summary>
        /// Adds offset to the stored key one component at a time; the stored components are not
        /// renormalized.
        /// </summary>
        public void AddKeyValue(int index, Quaternion offset)
        {
            x.AddKeyValue(index, offset.X);
            y.AddKeyValue(index, offset.Y);
            z.AddKeyValue(index, offset.Z);
            w.AddKeyValue(index, offset.W);
        }

        /// <summary>
        /// Each component is evaluated on its own, so the combined value is generally not unit
        /// length, and Normalize rescales it. For example, components halfway between (0,0,0,1) and
        /// (0,0,1,0) give (0,0,0.5,0.5), with a length of about 0.707, which normalizes to about
        /// (0,0,0.707,0.707).
        /// </summary>
        public Quaternion Evaluate(TimeLong time)
        {
            var result = new Quaternion(
                x.Evaluate(time), y.Evaluate(time),
                z.Evaluate(time), w.Evaluate(time));
            return Quaternion.Normalize(result);
        }

        /// <summary>
        /// With isAdditive, the evaluated components are summed into result before a single
        /// Normalize, so blending is a normalized componentwise sum rather than a quaternion
        /// product. Without it, result is overwritten and then normalized.
        /// </summary>
        public void Evaluate(ref Quaternion result, TimeLong time, bool isAdditive = false)
        {
            result.X = isAdditive ? result.X + x.Evaluate(time) : x.Evaluate(time);
            result.Y = isAdditive ? result.Y + y.Evaluate(time) : y.Evaluate(time);
            result.Z = isAdditive ? result.Z + z.Evaluate(time) : z.Evaluate(time);
            result.W = isAdditive ? result.W + w.Evaluate(time) : w.Evaluate(time);
            result = Quaternion.Normalize(result);
        }

        public TimeLong GetKeyTime(int index)
        {
            return x.GetKeyTime(index);
        }

        /// <summary>
        /// Unlike Evaluate, returns the stored components as they are, without normalizing.
        /// </summary>
        public Quaternion GetKeyValue(int index)
        {
            return new Quaternion(
                x.GetKeyValue(index), y.GetKeyValue(index),
                z.GetKeyValue(index), w.GetKeyValue(index));
        }

        /// <summary>
        /// Follows the same additive rule as Evaluate(ref ...), but the sum is not normalized.
        /// </summary>
        public void GetKeyValue(ref Quaternion result, int index, bool isAdditive = false)
        {
            result.X = isAdditive ? result.X + x.GetKeyValue(index) : x.GetKeyValue(index);
            result.Y = isAdditive ? result.Y + y.GetKeyValue(index) : y.GetKeyValue(index);
            result.Z = isAdditive ? result.Z + z.GetKeyValue(index) : z.GetKeyValue(index);
            result.W = isAdditive ? result.W + w.GetKeyValue(index) : w.GetKeyValue(index);
        }

        public void SetDirty()
        {
            x.SetDirty();
            y.SetDirty();
            z.SetDirty();
            w.SetDirty();
        }

        public void ClearReferences(IAnimationCurve otherCurve)
        {
            x.ClearReferences(otherCurve);
            y.ClearReferences(otherCurve);
            z.ClearReferences(otherCurve);
            w.ClearReferences(otherCurve);
        }

        public void Deserialize()
        {
            x.Deserialize();
            y.Deserialize();
            z.Deserialize();
            w.Deserialize();
        }

        public void AddKey(TimeLong time, Quaternion value)
        {
            x.AddKey(time, value.X);
            y.AddKey(time, value.Y);
            z.AddKey(time, value.Z);
            w.AddKey(time, value.W);
        }
        public void SetKey(int index, TimeLong time, Quaternion value)
        {
            x.SetKey(index, time, value.X);
            y.SetKey(index, time, value.Y);
            z.SetKey(index, time, value.Z);
            w.SetKey(index, time, value.W);
       }
        public void SetKeyGrow(int index, TimeLong time, Quaternion value)
        {
            x.SetKeyGrow(index, time, value.X);
            y.SetKeyGrow(index, time, value.Y);
            z.SetKeyGrow(index, time, value.Z);
            w.SetKeyGrow(index, time, value.W);
        }
        public void SetKeyTime(int index, TimeLong time)
        {
            x.SetKeyTime(index, time);
            y.SetKeyTime(index, time);
            z.SetKeyTime(index, time);
            w.SetKeyTime(index, time);
        }
        public void SetKeyValue(int index, Quaternion value)
        {
            x.SetKeyValue(index, value.X);
            y.SetKeyValue(index, value.Y);
            z.SetKeyValue(index, value.Z);
            w.SetKeyValue(index, value.W);
        }

        [IgnoreMember]
        public int bufferKeyCount => x.bufferKeyCount;
        /// <summary>
        /// True only when all four channels have a buffer, which GetBufferKeyValue checks before
        /// reading any channel.
        /// </summary>
        public bool HasBuffer()
        {
            return x.HasBuffer() && y.HasBuffer() &&
                z.HasBuffer() && w.HasBuffer();
        }
        public void StoreBuffer()
        {
            x.StoreBuffer();
            y.StoreBuffer();
            z.StoreBuffer();
            w.StoreBuffer();
        }
        public void RestoreFromBuffer(int numberOfFrames)
        {
            x.RestoreFromBuffer(numberOfFrames);
            y.RestoreFromBuffer(numberOfFrames);
            z.RestoreFromBuffer(numberOfFrames);
            w.RestoreFromBuffer(numberOfFrames);
        }
        public void SwapBuffer()
        {
            x.SwapBuffer();
            y.SwapBuffer();
            z.SwapBuffer();
            w.SwapBuffer();
        }
        public void ClearBuffer()
        {
            x.ClearBuffer();
            y.ClearBuffer();
            z.ClearBuffer();
            w.ClearBuffer();
        }
        /// <summary>
        /// Leaves result untouched when any channel lacks a buffer; with isAdditive each buffered
        /// component is added to result, as in Evaluate, otherwise it is overwritten.
        /// </summary>
        public void GetBufferKeyValue(ref Quaternion result, int index, bool isAdditive)
        {
            if (!HasBuffer()) return;
            // One KeyInfo is reused: each GetBufferKeyInfo call refills it before its value is
            // copied into the matching component.
            KeyInfo keyInfo = new KeyInfo();

            x.GetBufferKeyInfo(ref keyInfo, index);
            result.X = isAdditive ? result.X + keyInfo.value : keyInfo.value;

            y.GetBufferKeyInfo(ref keyInfo, index);
            result.Y = isAdditive ? result.Y + keyInfo.value : keyInfo.value;

            z.GetBufferKeyInfo(ref keyInfo, index);
            result.Z = isAdditive ? result.Z + keyInfo.value : keyInfo.value;

            w.GetBufferKeyInfo(ref keyInfo, index);
            result.W = isAdditive ? result.W + keyInfo.value : keyInfo.value;
        }

        /// <summary>
        /// Assigns channel by channel with no size check, and returns false with nothing changed
        /// when src is not a QuaternionCurve.
        /// </summary>
        public bool AssignFrom(IAnimationCurve src)
        {
            if (src is QuaternionCurve quatCurve)
            {
                x.AssignFrom(quatCurve.x);
                y.AssignFrom(quatCurve.y);
                z.AssignFrom(quatCurve.z);
                w.AssignFrom(quatCurve.w);
                return true;
            }
            return false;
        }
        public bool CopyFrom(IAnimationCurve src)
        {
            // Key count and sampling rate must match exactly (the doubles are compared with !=)
            // before any data is touched. A mismatch, or a source of another curve type, returns
            // false and leaves this curve unchanged.
            if (keyCount != src.keyCount ||
                samplingRate != src.samplingRate)
                return false;
            if (src is QuaternionCurve quatCurve)
            {
                x.CopyFrom(quatCurve.x);
                y.CopyFrom(quatCurve.y);
                z.CopyFrom(quatCurve.z);
                w.CopyFrom(quatCurve.w);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Converts the interface time to TimeLong through its tick count before evaluating.
        /// </summary>
        object IAnimationCurve.Evaluate(ITime time)
        {
            return Evaluate(new TimeLong(time.GetTicks()));
        }
        void IAnimationCurve.Evaluate(ref object result, ITime time, bool isAdditive)
        {
            // result must already hold a boxed Quaternion, since it is unboxed here; the updated
            // copy is boxed back into result.
            var resultValue = (Quaternion)result;
            Evaluate(ref resultValue, new TimeLong(time.GetTicks()), isAdditive);
            result = resultValue;
        }
        void IAnimationCurve.SetKeyValue(int index, object value)
        {
            SetKeyValue(index, (Quaternion)value);
        }
        void IAnimationCurve.AddKeyValue(int index, object offset)
        {
            AddKeyValue(index, (Quaternion)offset);
        }
        object IAnimationCurve.GetKeyValue(int index)
        {
            return GetKeyValue(index);
        }
        void IAnimationCurve.GetKeyValue(ref object result, int index, bool isAdditive)
        {
            var resultValue = (Quaternion)result;
            GetKeyValue(ref resultValue, index, isAdditive);
            result = resultValue;
        }

        public IAnimationCurve DecomposeToEuler(int samplingRate)
        {
            
            // Key count is duration times rate, rounded. A 2.0 second curve at rate 30 gives 60
            // keys at offsets 0, 1/30, up to 59/30, so the last sample falls one step before 2.0.
            var keyCount = (int)Math.Round(duration.GetSecondsDouble() * samplingRate);
            double step = 1.0f / samplingRate;
            // Output is a sampled Vector3Curve starting where this curve starts. Each key is the
            // normalized Evaluate result converted by ToEuler.
            var result = new Vector3Curve(keyCount, CurveKeyType.SAMPLED, startTime, samplingRate);
            for (int idx = 0; idx < keyCount; ++idx)
            {
                var time = startTime + new TimeLong(idx * step);
                result.SetKeyValue(idx, Evaluate(time).ToEuler());
            }
            return result;
        }

        public void ComposeFromEuler(FloatCurve srcX, FloatCurve srcY, FloatCurve srcZ, int samplingRate)
        {
            // The key count uses this curve's own duration as it stands before Allocate, not the
            // duration of the source curves.
            var keyCount = (int)Math.Round(duration.GetSecondsDouble() * samplingRate);
            double step = 1.0f / samplingRate;
            // Allocate resizes every channel. Each key is then filled from the three source curves
            // sampled at the same time and converted by Euler().
            Allocate(keyCount, srcX.startTime, samplingRate);
            for (int idx = 0; idx < keyCount; ++idx)
            {
                var time = startTime + new TimeLong(idx * step);
                SetKeyValue(idx, new Vector3(
                    srcX.Evaluate(time), srcY.Evaluate(time), srcZ.Evaluate(time)).Euler());
            }
        }

        /// <summary>
        /// Applied to every channel so their key times stay aligned.
        /// </summary>
        public void TrimEnd(TimeLong time)
        {
            x.TrimEnd(time);
            y.TrimEnd(time);
            z.TrimEnd(time);
            w.TrimEnd(time);
        }

        /// <summary>
        /// Moves the same index in every channel so all four keep matching times.
        /// </summary>
        public void MoveKey(int index, TimeLong newTime)
        {
            x.MoveKey(index, newTime);
            y.MoveKey(index, newTime);
            z.MoveKey(index, newTime);
            w.MoveKey(index, newTime);
        }

        /// <summary>
        /// Key times are shared, so the X channel answers for all four.
        /// </summary>
        public int GetNearestIndex(TimeLong time)
        {
            return x.GetNearestIndex(time);
        }

        /// <summary>
        /// Removes the index from every channel so they stay aligned.
        /// </summary>
        public bool RemoveKeyAt(int index)
        {
            var result = true;
            result |= x.RemoveKeyAt(index);
            result |= y.RemoveKeyAt(index);
            result |= z.RemoveKeyAt(index);
            result |= w.RemoveKeyAt(index);
            return result;
        }

        public void ShrinkToCount()
        {
            x.ShrinkToCount();
            y.ShrinkToCount();
            z.ShrinkToCount();
            w.ShrinkToCount();
        }

        public void BeginChanges()
        {
            x.BeginChanges();
            y.BeginChanges();
            z.BeginChanges();
            w.BeginChanges();
        }

        public void EndChanges()
        {
            x.EndChanges();
            y.EndChanges();
            z.EndChanges();
            w.EndChanges();
        }

        /// <summary>
        /// All four channels receive the same timestamp curve object.
        /// </summary>
        public void SetTimestampCurve(IAnimationCurve curve)
        {
            x.SetTimestampCurve(curve);
            y.SetTimestampCurve(curve);
            z.SetTimestampCurve(curve);
            w.SetTimestampCurve(curve);
        }
    }
}
