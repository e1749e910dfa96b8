using System;

namespace Entities.Animation.AnimXCurves.Filtering
{
    /// <summary>
    /// Moving-average smoother over feather keys on each side, with equal weights. For example,
    /// feather 2 gives a kernel of 5 keys, each weighted 0.2.
    /// </summary>
    public class SmoothFCurveFilter : IFCurveFilter
    {
        public Int32 feather { get; set; } = 2;

        public Int32 GetMaxChannelsCount() => 100;
        
        public Int32 GetMinChannelsCount() => 1;

        /// <summary>
        /// Stops at the first curve that cannot be filtered. Curves before it stay modified.
        /// </summary>
        public Boolean Filter(IAnimationCurve[] curves)
        {
            foreach (var curve in curves)
                if (!Filter(curve)) return false;
            return true;
        }


        public Boolean Filter(IAnimationCurve animCurve)
        {
            if (!(animCurve is FloatCurve curve))
                throw new ArgumentException("Filter is designed to be used with FloatCurve only");

            Int32 keyCount = curve.keyCount;
            // Curves with fewer than 2 * feather keys are rejected and left unchanged.
            if (keyCount < feather * 2) return false;

            Int32 kernelSize = feather * 2 + 1;
            Single kernelStep = 1.0f / kernelSize;


            // The chunked path is used only from 3072 keys upward (more than two full 1024-key
            // chunks). Smaller curves are copied whole.
            Int32 chunksCount = keyCount / 1024;
            Int32 keySize = curve.GetKeySize();
            if (chunksCount > 2)
            {
                //loading per chunks to optimize performance and do less GC cycles.

                
                var copyLen = 1024 * keySize;
                // Sums are read from this copy, not from curve.keys, so each average uses the
                // original neighbours rather than values already smoothed in this pass.
                var buffer = new Byte[copyLen];

                Array.Copy(curve.keys, buffer, copyLen);
                var chunkOffset = 0;
                // Only keys from feather up to keyCount - feather - 2 are rewritten. The first
                // feather keys and the last feather + 1 keys keep their values.
                for (int i = feather, l = keyCount - feather - 1; i < l; i++)
                {
                    Single sum = 0.0f;
                    var chunkI = i - chunkOffset - feather;
                    for (int j = chunkI, l2 = chunkI + kernelSize; j < l2; j++)
                    {
                        sum += curve.GetArrayKeyValue(buffer, j);
                    }

                    sum *= kernelStep;
                    curve.SetKeyValue(i, sum);
                    // When the window reaches the end of the 1024-key buffer, the last 2 * feather
                    // keys are moved to the front and the following keys are loaded after them.
                    // chunkOffset rebases i so that chunkI starts again at 0.
                    if (chunkI == 1024 - kernelSize)
                    {
                        var featherBytes = feather * 2 * keySize;
                        Array.Copy(buffer, copyLen - featherBytes, buffer, 0, featherBytes);
                        Array.Copy(curve.keys, (i + feather + 1) * keySize, buffer, featherBytes, Math.Min(1024 - feather * 2, keyCount - i - feather - 1) * keySize);

                        chunkOffset = i - feather + 1;
                    }
                }
            }
            else
            {
                //in low ram usage case, just copy all this shit and make a chunk
                var copyLen = keyCount * keySize;
                var buffer = new Byte[copyLen];
                Array.Copy(curve.keys, buffer, copyLen);
                for (int i = feather; i < keyCount - feather - 1; i++)
                {
                    Single sum = 0.0f;
                    for (int j = i - feather; j < i + 1 + feather; j++)
                    {
                        sum += curve.GetArrayKeyValue(buffer, j);
                    }

                    sum *= kernelStep;
                    curve.SetKeyValue(i, sum);
                }
            }

            return true;
        }
    }
}
