/*
 * Holds the flat byte array that an IFCurveControl reads keys from, each key taking keySize bytes.
 * FullCurve sorts only the first keyCount keys. Sampled layouts derive every key time from
 * offsetStartTime and samplingRate. It is registered as a MessagePack union with FCurveModel as
 * tag 0.
 */
using EntityTypes;
using MessagePack;

namespace Entities.Animation.AnimXCurves.Private
{
    /// <summary>
    /// Byte storage of a curve's keys, shared by all key layouts.
    /// </summary>
    [Union(0, typeof(FCurveModel))]
    public interface IFCurveModel
    {
        byte[] keys { get; }
        int keyCapacity { get; }
        int keySize { get; }
        int keyCount { get; }
        TimeLong offsetStartTime { get; set; }
        double samplingRate { get; set; }
        TimeLong samplingPeriod { get; }

        void SetSamplingRate(double rate);
        void Clear();
        void SetKeySize(int size);
        void SetKeyCount(int newCount);
        void AssignFrom(IFCurveModel otherModel);
        void CopyFrom(IFCurveModel otherModel, bool useCustomCount = false, int customCount = 0);
        void SetResizeAlignment(int alignment);
        void Allocate(int numberOfKeys, bool allocateOnlyCapacity = false);
        void UpdateCapacityOfKeys();
        void PushFront();
        void PushBack();
        void PushAt(int index);
        bool RemoveKeyAt(int index);
        void ShrinkToCount();
    }
}
