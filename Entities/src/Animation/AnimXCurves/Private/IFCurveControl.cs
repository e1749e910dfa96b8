/*
 * Describes the access a curve model's bytes need for one key layout, so that keys can be handled
 * as float values and KeyInfo records whatever their size. FullCurve stores times and tangents.
 * BaseSampledCurve and its byte, half and float subclasses store only values: their SetKeyTime
 * acts only on key 0, GetKeyTangents returns zero tangents, and Sort does nothing.
 */
using System;
using EntityTypes;

namespace Entities.Animation.AnimXCurves.Private
{
    /// <summary>
    /// Reads and writes the keys of one key layout in a curve model's bytes.
    /// </summary>
    public interface IFCurveControl
    {
        CurveKeyType keyType { get; }
        int GetKeySize();
        TimeLong GetKeyTime(int index);
        float GetKeyValue(int index);
        float GetArrayKeyValue(byte[] arr, int index);
        float GetArrayKeyValue(Span<byte> arr, int index);
        void SetKey(int index, TimeLong time, float value);
        void SetKeyValue(int index, float value);
        void AddKeyValue(int index, float value);
        void GetKeyInfo(int index, out TimeLong time, out float value);
        void GetKeyInfo(int index, ref KeyInfo info);
        void GetKeyInfos(int startIndex, int length, Span<KeyInfo> keyInfos);
        void GetKeyInfos(ReadOnlySpan<int> indices, Span<KeyInfo> keyInfos);
        void GetKeyInfosTime(ReadOnlySpan<int> indices, Span<KeyInfo> keyInfos);
        void SetKeyInfo(int index, ref KeyInfo info);
        void SetKeyInfos(int startIndex, int length, Span<KeyInfo> keyInfos);
        void SetKeyTime(int index, TimeLong time);
        void GetKeyTangents(int index, out Tangent tanIn, out Tangent tanOut);
        void AddKeyTime(int index, TimeLong offsetTime);
        void Sort();
        /// <summary>
        /// In both layouts shown, the result is the first key in L..R at or after searchTime, or -1
        /// for an empty curve.
        /// </summary>
        int FindClosestIndexBinarySearchEndOfSegment(TimeLong searchTime, int L, int R);
        double CalculateSamplingRate();
    }
}
