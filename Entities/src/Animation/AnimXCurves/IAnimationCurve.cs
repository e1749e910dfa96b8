/*
 * Declares the contract shared by every animation curve kind whatever its value type. It is
 * registered as a MessagePack union, so a serialized IAnimationCurve records which of the four
 * listed classes it is (tags 0 to 3) and is read back as that class; a new curve class needs its
 * own Union attribute with an unused tag. Members cover path and channels, time span and sampling,
 * copying and change marking, evaluation, key editing, and a separate key buffer.
 */
using System;
using EntityTypes;
using MessagePack;

namespace Entities.Animation.AnimXCurves
{
    /// <summary>
    /// A curve of keys in time, whatever the type of its values. Values go in and out boxed.
    /// </summary>
    [Union(0, typeof(FloatCurve))]
    [Union(1, typeof(Vector3Curve))]
    [Union(2, typeof(QuaternionCurve))]
    [Union(3, typeof(MatrixCurve))]
    public interface IAnimationCurve
    {
        string path { get; }
        void SetPath(string newPath);
        CurveKeyType keyType { get; }
        bool IsSampled { get; }
        Type GetTimeType();
        Type GetValueType();
        int channel { get; }
        int channelCount { get; }
        IAnimationCurve GetChannelCurve(int index);
        IAnimationCurve timestampCurve { get; }
        int timestampCurvePath { get; }
        bool IsTimestampCurveAssigned { get; }
        void SetTimestampCurve(IAnimationCurve curve);
        void ClearReferences(IAnimationCurve otherCurve);
        int keyCount { get; }
        double samplingRate { get; }
        TimeLong duration { get; }
        TimeLong startTime { get; }
        TimeLong endTime { get; }

        IAnimationCurve Copy();
        bool AssignFrom(IAnimationCurve src);
        bool CopyFrom(IAnimationCurve src);
        void Deserialize();
        void Clear();
        void BeginChanges();
        void EndChanges();
        void SetDirty();
        void ShrinkToCount();
        void TrimEnd(TimeLong time);

        /// <summary>
        /// There are two evaluation forms. This one returns a new boxed value, while the ref
        /// overload below takes an existing result object together with an isAdditive flag.
        /// </summary>
        object Evaluate(ITime time);
        void Evaluate(ref object result, ITime time, bool isAdditive);
        int AddKey(TimeLong time, object value);
        bool RemoveKeyAt(int index);
        TimeLong GetKeyTime(int index);
        void SetKeyTime(int index, TimeLong time);
        void MoveKey(int index, TimeLong newTime);
        int GetNearestIndex(TimeLong time);
        void SetKeyValue(int index, object value);
        void AddKeyValue(int index, object offset);
        object GetKeyValue(int index);
        void GetKeyValue(ref object result, int index, bool isAdditive);

        /// <summary>
        /// The buffer has its own key count, kept apart from keyCount of the live keys.
        /// </summary>
        int bufferKeyCount { get; }
        bool HasBuffer();
        void StoreBuffer();
        void RestoreFromBuffer(int numberOfFrames);
        void SwapBuffer();
        void ClearBuffer();
    }
}
