/*
 * Animates a System.Numerics Matrix4x4 over time by splitting it into sixteen independent
 * FloatCurve channels, one per matrix element. Every key, buffer, editing and lifecycle call is
 * passed on to all sixteen channels. Shared timing data comes from channel 0 alone: key count, key
 * type, sampling rate, start and end time, timestamp curve and key times. The class therefore
 * depends on every channel being kept in step through its own methods. Matrix-valued calls gather
 * or scatter the sixteen floats in row-major order, and the object-typed IAnimationCurve members
 * box and unbox Matrix4x4 around the typed overloads.
 */
using System;
using System.Numerics;
using EntityTypes;
using MessagePack;

namespace Entities.Animation.AnimXCurves
{
    /// <summary>
    /// MessagePackObject(false) makes MessagePack write members by their integer Key rather than by
    /// name. Every derived property is marked IgnoreMember, so only the channel array and the path
    /// go into the payload.
    /// </summary>
    [MessagePackObject(false)]
    public class MatrixCurve : IAnimationCurve
    {
        /// <summary>
        /// One channel per element of a 4x4 matrix, so 4 × 4 = 16.
        /// </summary>
        public const int NUMBER_OF_CHANNELS = 16;

        /// <summary>
        /// Channels are stored in row-major order: element Mrc lives at index 4*(r-1)+(c-1), so M23
        /// is at 4*1+2 = 6 and M44 at 15. The array reference is readonly, but its sixteen entries
        /// are filled in by the public constructors or by deserialization.
        /// </summary>
        [Key(0)]
        public readonly FloatCurve[] values = new FloatCurve[NUMBER_OF_CHANNELS];

        /// <summary>
        /// Only SetPath changes this after construction. It is serialized next to the channels, so
        /// a deserialized curve keeps it.
        /// </summary>
        [Key(1)]
        public string path { get; private set; }

        /// <summary>
        /// Pushes the path to every channel and rewrites each channel index to its array slot, so
        /// afterwards values[i].channel is i even if a loaded channel carried another number. Every
        /// entry must be non-null, which an instance from the private constructor only satisfies
        /// once deserialization has filled the array.
        /// </summary>
        public void SetPath(string newPath)
        {
            path = newPath;
            for (int i = 0; i < NUMBER_OF_CHANNELS; i++)
            {
                values[i].SetPath(newPath);
                values[i].channel = i;
            }
        }

        /// <summary>
        /// The sixteen element accessors return the live channel objects held in values, so edits
        /// made through them change this curve. They are excluded from serialization because they
        /// only alias array entries.
        /// </summary>
        [IgnoreMember]
        public FloatCurve M11 => values[0];
        [IgnoreMember]
        public FloatCurve M12 => values[1];
        [IgnoreMember]
        public FloatCurve M13 => values[2];
        [IgnoreMember]
        public FloatCurve M14 => values[3];
        [IgnoreMember]
        public FloatCurve M21 => values[4];
        [IgnoreMember]
        public FloatCurve M22 => values[5];
        [IgnoreMember]
        public FloatCurve M23 => values[6];
        [IgnoreMember]
        public FloatCurve M24 => values[7];
        [IgnoreMember]
        public FloatCurve M31 => values[8];
        [IgnoreMember]
        public FloatCurve M32 => values[9];
        [IgnoreMember]
        public FloatCurve M33 => values[10];
        [IgnoreMember]
        public FloatCurve M34 => values[11];
        [IgnoreMember]
        public FloatCurve M41 => values[12];
        [IgnoreMember]
        public FloatCurve M42 => values[13];
        [IgnoreMember]
        public FloatCurve M43 => values[14];
        [IgnoreMember]
        public FloatCurve M44 => values[15];

        /// <summary>
        /// Key type and sampling state are taken from channel 0 only; both public constructors give
        /// every channel the same key type.
        /// </summary>
        [IgnoreMember]
        public CurveKeyType keyType => M11.keyType;

        [IgnoreMember]
        public bool IsSampled => M11.IsSampled;

        public Type GetTimeType() => typeof(TimeLong);

        public Type GetValueType() => typeof(Matrix4x4);

        /// <summary>
        /// The matrix curve as a whole reports channel 0. Its sub-curves carry indices 0 to 15,
        /// which GetChannelCurve exposes.
        /// </summary>
        [IgnoreMember]
        public int channel => 0;

        [IgnoreMember]
        public int channelCount => NUMBER_OF_CHANNELS;

        /// <summary>
        /// Indexes the array directly, so any index outside 0..15 throws IndexOutOfRangeException.
        /// </summary>
        public IAnimationCurve GetChannelCurve(int index) => values[index];

        /// <summary>
        /// The timestamp curve is read from channel 0. SetTimestampCurve gives the same curve to
        /// all sixteen channels, so after that call any channel would answer the same.
        /// </summary>
        [IgnoreMember]
        public IAnimationCurve timestampCurve => M11.timestampCurve;

        [IgnoreMember]
        [Obsolete("Do not rely on serialized hashcodes! Use isTimestampCurveAssigned instead.")]
        public int timestampCurvePath => M11.timestampCurvePath;

        [IgnoreMember]
        public bool IsTimestampCurveAssigned => M11.IsTimestampCurveAssigned;

        /// <summary>
        /// The count from channel 0 stands for the whole matrix; IsEmpty, Copy and CopyFrom all
        /// rely on it.
        /// </summary>
        [IgnoreMember]
        public int keyCount => values[0].keyCount;

        public bool IsEmpty() => keyCount == 0;

        /// <summary>
        /// Sampling rate, duration, start and end time all come from channel 0. Copy reuses them
        /// and CopyFrom compares the rate, so channels with differing rates or start times would
        /// not show here.
        /// </summary>
        [IgnoreMember]
        public double samplingRate => M11.samplingRate;

        [IgnoreMember]
        public TimeLong duration => M11.duration;

        [IgnoreMember]
        public TimeLong startTime => M11.startTime;

        [IgnoreMember]
        public TimeLong endTime => M11.endTime;

        /// <summary>
        /// Used by MessagePack when reading. It creates no FloatCurve, so the array holds sixteen
        /// nulls until the deserializer fills it.
        /// </summary>
        [SerializationConstructor]
        private MatrixCurve()
        {
        }

        /// <summary>
        /// Builds sixteen identically sized channels. Each is tagged with its array index through
        /// the object initializer, so channel numbers match the row-major layout from the start.
        /// </summary>
        public MatrixCurve(int numberOfKeys, CurveKeyType keyType, bool allocateOnlyCapacity = false,
            int resizeAlignment = 1)
        {
            for (int i = 0; i < NUMBER_OF_CHANNELS; i++)
            {
                values[i] = new FloatCurve(numberOfKeys, keyType, allocateOnlyCapacity, resizeAlignment)
                {
                    channel = i
                };
            }
        }

        /// <summary>
        /// Like the other constructor, but also fixes each channel's start time and sampling rate,
        /// 100 by default. Copy uses this overload so the copy's rate matches the source.
        /// </summary>
        public MatrixCurve(int numberOfKeys, CurveKeyType keyType, TimeLong startTime, double samplingRate = 100d,
            bool allocateOnlyCapacity = false, int resizeAlignment = 1)
        {
            for (int i = 0; i < NUMBER_OF_CHANNELS; i++)
            {
                values[i] = new FloatCurve(numberOfKeys, keyType, startTime, samplingRate, allocateOnlyCapacity,
                    resizeAlignment)
                {
                    channel = i
                };
            }
        }

        public IAnimationCurve Copy()
        {
            // The copy is sized from channel 0's key count, key type, start time and sampling rate
            // so that CopyFrom's key-count and rate checks pass.
            var copyCurve = new MatrixCurve(keyCount, keyType, startTime, samplingRate);
            copyCurve.CopyFrom(this);
            return copyCurve;
        }

        /// <summary>
        /// Re-sizes every channel with the same key count, start offset and rate, keeping the
        /// channels aligned for the channel-0 reads above.
        /// </summary>
        public void Allocate(int numberOfKeys, TimeLong offsetStartTime, double samplingRate = 100d,
            bool allocateOnlyCapacity = false)
        {
            for (int i = 0; i < NUMBER_OF_CHANNELS; i++)
            {
                values[i].Allocate(numberOfKeys, offsetStartTime, samplingRate, allocateOnlyCapacity);
            }
        }

        //=================================================================================================
        // Key related methods
        //=================================================================================================

        // This is defined as strict interface becaus the return type clashes with the curve's own implementation
        int IAnimationCurve.AddKey(TimeLong time, object value)
        {
            // This is an unboxing cast. A value that is not a boxed Matrix4x4 throws
            // InvalidCastException, and null throws NullReferenceException, before any channel is
            // touched.
            var cast = (Matrix4x4)value;

            // The method returns channel 0's result. The other fifteen channels get the same time,
            // but their results are not checked.
            var res = M11.AddKey(time, cast.M11);
            M12.AddKey(time, cast.M12);
            M13.AddKey(time, cast.M13);
            M14.AddKey(time, cast.M14);
            M21.AddKey(time, cast.M21);
            M22.AddKey(time, cast.M22);
            M23.AddKey(time, cast.M23);
            M24.AddKey(time, cast.M24);
            M31.AddKey(time, cast.M31);
            M32.AddKey(time, cast.M32);
            M33.AddKey(time, cast.M33);
            M34.AddKey(time, cast.M34);
            M41.AddKey(time, cast.M41);
            M42.AddKey(time, cast.M42);
            M43.AddKey(time, cast.M43);
            M44.AddKey(time, cast.M44);

            return res;
        }

        public void Clear()
        {
            // Empties each channel. Afterwards keyCount and IsEmpty follow channel 0.
            for (int i = 0; i < NUMBER_OF_CHANNELS; i++) values[i].Clear();
        }

        /// <summary>
        /// Hands each element of the offset to the channel for the same element, for the key at
        /// index; what that does to the key is decided by FloatCurve.AddKeyValue.
        /// </summary>
        public void AddKeyValue(int index, Matrix4x4 offset)
        {
            M11.AddKeyValue(index, offset.M11);
            M12.AddKeyValue(index, offset.M12);
            M13.AddKeyValue(index, offset.M13);
            M14.AddKeyValue(index, offset.M14);
            M21.AddKeyValue(index, offset.M21);
            M22.AddKeyValue(index, offset.M22);
            M23.AddKeyValue(index, offset.M23);
            M24.AddKeyValue(index, offset.M24);
            M31.AddKeyValue(index, offset.M31);
            M32.AddKeyValue(index, offset.M32);
            M33.AddKeyValue(index, offset.M33);
            M34.AddKeyValue(index, offset.M34);
            M41.AddKeyValue(index, offset.M41);
            M42.AddKeyValue(index, offset.M42);
            M43.AddKeyValue(index, offset.M43);
            M44.AddKeyValue(index, offset.M44);
        }

        public Matrix4x4 Evaluate(TimeLong time)
        {
            // Evaluates each channel at the same time and passes the sixteen floats to the
            // Matrix4x4 constructor. Its parameters run row by row, matching the channel order.
            return new Matrix4x4(
                M11.Evaluate(time), M12.Evaluate(time), M13.Evaluate(time), M14.Evaluate(time),
                M21.Evaluate(time), M22.Evaluate(time), M23.Evaluate(time), M24.Evaluate(time),
                M31.Evaluate(time), M32.Evaluate(time), M33.Evaluate(time), M34.Evaluate(time),
                M41.Evaluate(time), M42.Evaluate(time), M43.Evaluate(time), M44.Evaluate(time));
        }

        /// <summary>
        /// With isAdditive false, each element is overwritten; with true, the channel value is
        /// added to what result already holds. Example: with result.M11 = 1 and M11 evaluating to
        /// 0.5, the element becomes 0.5 when not additive and 1.5 when additive.
        /// </summary>
        public void Evaluate(ref Matrix4x4 result, TimeLong time, bool isAdditive = false)
        {
            result.M11 = !isAdditive ? M11.Evaluate(time) : result.M11 + M11.Evaluate(time);
            result.M12 = !isAdditive ? M12.Evaluate(time) : result.M12 + M12.Evaluate(time);
            result.M13 = !isAdditive ? M13.Evaluate(time) : result.M13 + M13.Evaluate(time);
            result.M14 = !isAdditive ? M14.Evaluate(time) : result.M14 + M14.Evaluate(time);
            result.M21 = !isAdditive ? M21.Evaluate(time) : result.M21 + M21.Evaluate(time);
            result.M22 = !isAdditive ? M22.Evaluate(time) : result.M22 + M22.Evaluate(time);
            result.M23 = !isAdditive ? M23.Evaluate(time) : result.M23 + M23.Evaluate(time);
            result.M24 = !isAdditive ? M24.Evaluate(time) : result.M24 + M24.Evaluate(time);
            result.M31 = !isAdditive ? M31.Evaluate(time) : result.M31 + M31.Evaluate(time);
            result.M32 = !isAdditive ? M32.Evaluate(time) : result.M32 + M32.Evaluate(time);
            result.M33 = !isAdditive ? M33.Evaluate(time) : result.M33 + M33.Evaluate(time);
            result.M34 = !isAdditive ? M34.Evaluate(time) : result.M34 + M34.Evaluate(time);
            result.M41 = !isAdditive ? M41.Evaluate(time) : result.M41 + M41.Evaluate(time);
            result.M42 = !isAdditive ? M42.Evaluate(time) : result.M42 + M42.Evaluate(time);
            result.M43 = !isAdditive ? M43.Evaluate(time) : result.M43 + M43.Evaluate(time);
            result.M44 = !isAdditive ? M44.Evaluate(time) : result.M44 + M44.Evaluate(time);
        }

        /// <summary>
        /// Key times are read from channel 0. SetKey, SetKeyGrow, SetKeyTime and MoveKey write the
        /// same time to every channel.
        /// </summary>
        public TimeLong GetKeyTime(int index)
        {
            return M11.GetKeyTime(index);
        }

        public Matrix4x4 GetKeyValue(int index)
        {
            return new Matrix4x4(
                M11.GetKeyValue(index), M12.GetKeyValue(index), M13.GetKeyValue(index), M14.GetKeyValue(index),
                M21.GetKeyValue(index), M22.GetKeyValue(index), M23.GetKeyValue(index), M24.GetKeyValue(index),
                M31.GetKeyValue(index), M32.GetKeyValue(index), M33.GetKeyValue(index), M34.GetKeyValue(index),
                M41.GetKeyValue(index), M42.GetKeyValue(index), M43.GetKeyValue(index), M44.GetKeyValue(index)
            );
        }

        /// <summary>
        /// Applies the same overwrite-or-add rule as the ref overload of Evaluate, but to the
        /// stored key at index rather than to an evaluated time.
        /// </summary>
        public void GetKeyValue(ref Matrix4x4 result, int index, bool isAdditive = false)
        {
            result.M11 = !isAdditive ? M11.GetKeyValue(index) : result.M11 + M11.GetKeyValue(index);
            result.M12 = !isAdditive ? M12.GetKeyValue(index) : result.M12 + M12.GetKeyValue(index);
            result.M13 = !isAdditive ? M13.GetKeyValue(index) : result.M13 + M13.GetKeyValue(index);
            result.M14 = !isAdditive ? M14.GetKeyValue(index) : result.M14 + M14.GetKeyValue(index);
            result.M21 = !isAdditive ? M21.GetKeyValue(index) : result.M21 + M21.GetKeyValue(index);
            result.M22 = !isAdditive ? M22.GetKeyValue(index) : result.M22 + M22.GetKeyValue(index);
            result.M23 = !isAdditive ? M23.GetKeyValue(index) : result.M23 + M23.GetKeyValue(index);
            result.M24 = !isAdditive ? M24.GetKeyValue(index) : result.M24 + M24.GetKeyValue(index);
            result.M31 = !isAdditive ? M31.GetKeyValue(index) : result.M31 + M31.GetKeyValue(index);
            result.M32 = !isAdditive ? M32.GetKeyValue(index) : result.M32 + M32.GetKeyValue(index);
            result.M33 = !isAdditive ? M33.GetKeyValue(index) : result.M33 + M33.GetKeyValue(index);
            result.M34 = !isAdditive ? M34.GetKeyValue(index) : result.M34 + M34.GetKeyValue(index);
            result.M41 = !isAdditive ? M41.GetKeyValue(index) : result.M41 + M41.GetKeyValue(index);
            result.M42 = !isAdditive ? M42.GetKeyValue(index) : result.M42 + M42.GetKeyValue(index);
            result.M43 = !isAdditive ? M43.GetKeyValue(index) : result.M43 + M43.GetKeyValue(index);
            result.M44 = !isAdditive ? M44.GetKeyValue(index) : result.M44 + M44.GetKeyValue(index);
        }

        public void SetDirty()
        {
            // Forwarded to each channel in turn. ClearReferences and Deserialize below follow the
            // same pattern, passing their argument unchanged to all sixteen.
            for (int i = 0; i < NUMBER_OF_CHANNELS; i++) values[i].SetDirty();
        }

        public void ClearReferences(IAnimationCurve otherCurve)
        {
            for (int i = 0; i < NUMBER_OF_CHANNELS; i++) values[i].ClearReferences(otherCurve);
        }

        public void Deserialize()
        {
            for (int i = 0; i < NUMBER_OF_CHANNELS; i++) values[i].Deserialize();
        }

        /// <summary>
        /// Typed counterpart of the explicit AddKey above, returning nothing. Each element goes to
        /// its own channel at the same time.
        /// </summary>
        public void AddKey(TimeLong time, Matrix4x4 value)
        {
            M11.AddKey(time, value.M11);
            M12.AddKey(time, value.M12);
            M13.AddKey(time, value.M13);
            M14.AddKey(time, value.M14);
            M21.AddKey(time, value.M21);
            M22.AddKey(time, value.M22);
            M23.AddKey(time, value.M23);
            M24.AddKey(time, value.M24);
            M31.AddKey(time, value.M31);
            M32.AddKey(time, value.M32);
            M33.AddKey(time, value.M33);
            M34.AddKey(time, value.M34);
            M41.AddKey(time, value.M41);
            M42.AddKey(time, value.M42);
            M43.AddKey(time, value.M43);
            M44.AddKey(time, value.M44);
        }

        /// <summary>
        /// SetKey, SetKeyGrow, SetKeyTime and SetKeyValue all write the same index into all sixteen
        /// channels. This keeps key counts equal and key times matching as long as the curve is
        /// edited only through these methods.
        /// </summary>
        public void SetKey(int index, TimeLong time, Matrix4x4 value)
        {
            M11.SetKey(index, time, value.M11);
            M12.SetKey(index, time, value.M12);
            M13.SetKey(index, time, value.M13);
            M14.SetKey(index, time, value.M14);
            M21.SetKey(index, time, value.M21);
            M22.SetKey(index, time, value.M22);
            M23.SetKey(index, time, value.M23);
            M24.SetKey(index, time, value.M24);
            M31.SetKey(index, time, value.M31);
            M32.SetKey(index, time, value.M32);
            M33.SetKey(index, time, value.M33);
            M34.SetKey(index, time, value.M34);
            M41.SetKey(index, time, value.M41);
            M42.SetKey(index, time, value.M42);
            M43.SetKey(index, time, value.M43);
            M44.SetKey(index, time, value.M44);
        }

        /// <summary>
        /// Uses each channel's growing variant of SetKey; how a channel grows is left to
        /// FloatCurve.
        /// </summary>
        public void SetKeyGrow(int index, TimeLong time, Matrix4x4 value)
        {
            M11.SetKeyGrow(index, time, value.M11);
            M12.SetKeyGrow(index, time, value.M12);
            M13.SetKeyGrow(index, time, value.M13);
            M14.SetKeyGrow(index, time, value.M14);
            M21.SetKeyGrow(index, time, value.M21);
            M22.SetKeyGrow(index, time, value.M22);
            M23.SetKeyGrow(index, time, value.M23);
            M24.SetKeyGrow(index, time, value.M24);
            M31.SetKeyGrow(index, time, value.M31);
            M32.SetKeyGrow(index, time, value.M32);
            M33.SetKeyGrow(index, time, value.M33);
            M34.SetKeyGrow(index, time, value.M34);
            M41.SetKeyGrow(index, time, value.M41);
            M42.SetKeyGrow(index, time, value.M42);
            M43.SetKeyGrow(index, time, value.M43);
            M44.SetKeyGrow(index, time, value.M44);
        }

        public void SetKeyTime(int index, TimeLong time)
        {
            for (int i = 0; i < NUMBER_OF_CHANNELS; i++)
                values[i].SetKeyTime(index, time);
        }

        public void SetKeyValue(int index, Matrix4x4 value)
        {
            M11.SetKeyValue(index, value.M11);
            M12.SetKeyValue(index, value.M12);
            M13.SetKeyValue(index, value.M13);
            M14.SetKeyValue(index, value.M14);
            M21.SetKeyValue(index, value.M21);
            M22.SetKeyValue(index, value.M22);
            M23.SetKeyValue(index, value.M23);
            M24.SetKeyValue(index, value.M24);
            M31.SetKeyValue(index, value.M31);
            M32.SetKeyValue(index, value.M32);
            M33.SetKeyValue(index, value.M33);
            M34.SetKeyValue(index, value.M34);
            M41.SetKeyValue(index, value.M41);
            M42.SetKeyValue(index, value.M42);
            M43.SetKeyValue(index, value.M43);
            M44.SetKeyValue(index, value.M44);
        }

        //=================================================================================================
        // Buffer related methods
        //=================================================================================================

        /// <summary>
        /// Returns the number of keys in the buffer of the first channel.
        /// </summary>
        [IgnoreMember]
        public int bufferKeyCount => M11.bufferKeyCount;

        public bool HasBuffer()
        {
            // Only the four diagonal channels, M11, M22, M33 and M44 (indices 0, 5, 10 and 15),
            // are checked. The other twelve are taken to match them, because StoreBuffer,
            // SwapBuffer and ClearBuffer act on all sixteen.
            return M11.HasBuffer() && M22.HasBuffer() && M33.HasBuffer() && M44.HasBuffer();
        }

        public void StoreBuffer()
        {
            // StoreBuffer, RestoreFromBuffer, SwapBuffer and ClearBuffer each forward to every
            // channel in index order with the same arguments.
            for (int i = 0; i < NUMBER_OF_CHANNELS; i++) values[i].StoreBuffer();
        }

        public void RestoreFromBuffer(int numberOfFrames)
        {
            for (int i = 0; i < NUMBER_OF_CHANNELS; i++) values[i].RestoreFromBuffer(numberOfFrames);
        }

        public void SwapBuffer()
        {
            for (int i = 0; i < NUMBER_OF_CHANNELS; i++) values[i].SwapBuffer();
        }

        public void ClearBuffer()
        {
            for (int i = 0; i < NUMBER_OF_CHANNELS; i++) values[i].ClearBuffer();
        }

        public void GetBufferKeyValue(ref Matrix4x4 result, int index, bool isAdditive)
        {
            // Without a buffer the method returns at once, and result is left exactly as the
            // caller passed it, even in non-additive mode.
            if (!HasBuffer()) return;
            // A single KeyInfo is reused for all channels. Each GetBufferKeyInfo call overwrites
            // it before its value is read, so every call must stay directly before its own
            // assignment.
            KeyInfo info = new KeyInfo();
            M11.GetBufferKeyInfo(ref info, index);
            result.M11 = !isAdditive ? info.value : result.M11 + info.value;
            M12.GetBufferKeyInfo(ref info, index);
            result.M12 = !isAdditive ? info.value : result.M12 + info.value;
            M13.GetBufferKeyInfo(ref info, index);
            result.M13 = !isAdditive ? info.value : result.M13 + info.value;
            M14.GetBufferKeyInfo(ref info, index);
            result.M14 = !isAdditive ? info.value : result.M14 + info.value;
            M21.GetBufferKeyInfo(ref info, index);
            result.M21 = !isAdditive ? info.value : result.M21 + info.value;
            M22.GetBufferKeyInfo(ref info, index);
            result.M22 = !isAdditive ? info.value : result.M22 + info.value;
            M23.GetBufferKeyInfo(ref info, index);
            result.M23 = !isAdditive ? info.value : result.M23 + info.value;
            M24.GetBufferKeyInfo(ref info, index);
            result.M24 = !isAdditive ? info.value : result.M24 + info.value;
            M31.GetBufferKeyInfo(ref info, index);
            result.M31 = !isAdditive ? info.value : result.M31 + info.value;
            M32.GetBufferKeyInfo(ref info, index);
            result.M32 = !isAdditive ? info.value : result.M32 + info.value;
            M33.GetBufferKeyInfo(ref info, index);
            result.M33 = !isAdditive ? info.value : result.M33 + info.value;
            M34.GetBufferKeyInfo(ref info, index);
            result.M34 = !isAdditive ? info.value : result.M34 + info.value;
            M41.GetBufferKeyInfo(ref info, index);
            result.M41 = !isAdditive ? info.value : result.M41 + info.value;
            M42.GetBufferKeyInfo(ref info, index);
            result.M42 = !isAdditive ? info.value : result.M42 + info.value;
            M43.GetBufferKeyInfo(ref info, index);
            result.M43 = !isAdditive ? info.value : result.M43 + info.value;
            M44.GetBufferKeyInfo(ref info, index);
            result.M44 = !isAdditive ? info.value : result.M44 + info.value;
        }

        //=================================================================================================
        // Generic access 
        //=================================================================================================

        public bool AssignFrom(IAnimationCurve src)
        {
            // Only another MatrixCurve is accepted, and channels are paired by index, so M23 is
            // assigned from the source's M23. Any other curve type returns false and nothing
            // changes.
            if (src is MatrixCurve longCurve)
            {
                for (int i = 0; i < NUMBER_OF_CHANNELS; i++)
                    values[i].AssignFrom(longCurve.values[i]);

                return true;
            }

            return false;
        }

        public bool CopyFrom(IAnimationCurve src)
        {
            // Compares channel 0's key count and rate with what src reports, before the type test,
            // so even a MatrixCurve source is rejected if these differ. The rate test is exact
            // double equality, so 100 and 100.0000001 count as different. A mismatch returns false
            // before any channel is written.
            if (keyCount != src.keyCount || samplingRate != src.samplingRate)
                return false;

            // Once the checks pass, only another MatrixCurve is copied channel by channel; other
            // curve types return false.
            if (src is MatrixCurve longCurve)
            {
                for (int i = 0; i < NUMBER_OF_CHANNELS; i++)
                    values[i].CopyFrom(longCurve.values[i]);

                return true;
            }

            return false;
        }

        object IAnimationCurve.Evaluate(ITime time)
        {
            // The generic time is converted through its tick count to TimeLong, and the matrix
            // result is boxed as object.
            return Evaluate(new TimeLong(time.GetTicks()));
        }

        void IAnimationCurve.Evaluate(ref object result, ITime time, bool isAdditive)
        {
            // The boxed matrix is unboxed into a local, filled through the typed overload, then
            // boxed back into result, since a boxed struct cannot be passed by ref as Matrix4x4.
            // Result must already hold a Matrix4x4, or the cast throws.
            var resTransform = (Matrix4x4)result;
            Evaluate(ref resTransform, new TimeLong(time.GetTicks()), isAdditive);
            result = resTransform;
        }

        /// <summary>
        /// These explicit members only cast or box around the typed overloads; a value that is not
        /// a Matrix4x4 throws InvalidCastException.
        /// </summary>
        void IAnimationCurve.SetKeyValue(int index, object value) => SetKeyValue(index, (Matrix4x4)value);
        void IAnimationCurve.AddKeyValue(int index, object offset) => AddKeyValue(index, (Matrix4x4)offset);
        object IAnimationCurve.GetKeyValue(int index) => GetKeyValue(index);

        void IAnimationCurve.GetKeyValue(ref object result, int index, bool isAdditive)
        {
            // Uses the same unbox, fill and rebox steps as the object-typed Evaluate above.
            var resTransform = (Matrix4x4)result;
            GetKeyValue(ref resTransform, index, isAdditive);
            result = resTransform;
        }


        //=================================================================================================
        // Curve editing methods
        //=================================================================================================

        public void TrimEnd(TimeLong time)
        {
            // TrimEnd and MoveKey apply the same time to every channel, so key times read from
            // channel 0 stay valid for all elements.
            for (int i = 0; i < NUMBER_OF_CHANNELS; i++) values[i].TrimEnd(time);
        }

        public void MoveKey(int index, TimeLong newTime)
        {
            for (int i = 0; i < NUMBER_OF_CHANNELS; i++) values[i].MoveKey(index, newTime);
        }

        public int GetNearestIndex(TimeLong time)
        {
            // The nearest index is searched in channel 0 only, relying on every channel having the
            // same key times.
            return M11.GetNearestIndex(time);
        }

        public bool RemoveKeyAt(int index)
        {
            bool res = true;
            for (int i = 0; i < NUMBER_OF_CHANNELS; i++)
                res |= values[i].RemoveKeyAt(index);

            return res;
        }

        /// <summary>
        /// Shrinks the curve so its collections are as small as possible.
        /// </summary>
        public void ShrinkToCount()
        {
            for (int i = 0; i < NUMBER_OF_CHANNELS; i++) values[i].ShrinkToCount();
        }

        /// <summary>
        /// Calls BeginChanges() on every channel. @see BeginChanges().
        /// </summary>
        public void BeginChanges()
        {
            for (int i = 0; i < NUMBER_OF_CHANNELS; i++) values[i].BeginChanges();
        }

        /// <summary>
        /// Calls EndChanges() on every channel. @see EndChanges().
        /// </summary>
        public void EndChanges()
        {
            for (int i = 0; i < NUMBER_OF_CHANNELS; i++) values[i].EndChanges();
        }

        public void SetTimestampCurve(IAnimationCurve curve)
        {
            // Every channel gets the same timestamp curve reference, which is what lets
            // timestampCurve and IsTimestampCurveAssigned be read from channel 0 alone.
            for (int i = 0; i < NUMBER_OF_CHANNELS; i++) values[i].SetTimestampCurve(curve);
        }
    }
}
