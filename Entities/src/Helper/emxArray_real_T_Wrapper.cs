/*
 * Exposes a managed double array to native code as an emxArray_real_T without copying. It pins the
 * array and a matching dimension array and stores both addresses in the struct. The struct stays
 * valid only while the wrapper is undisposed; Dispose or the finalizer unpins both arrays.
 */
using System;
using System.Runtime.InteropServices;

namespace Entities.Helper
{
    public class emxArray_real_T_Wrapper : IDisposable
    {
        private emxArray_real_T value;

        private GCHandle dataHandle;
        private GCHandle sizeHandle;

        /// <summary>
        /// Returned by reference so callers can hand the struct to native calls without copying it.
        /// </summary>
        public ref emxArray_real_T Value => ref value;

        public double[] Data
        {
            get
            {
                // Copies allocatedSize doubles out of the pinned memory into a new array, so
                // changes to the result do not reach the wrapped buffer.
                double[] res = new double[value.allocatedSize];
                Marshal.Copy(value.data, res, 0, value.allocatedSize);
                return res;
            }
        }

        public emxArray_real_T_Wrapper(double[] data)
        {
            dataHandle = GCHandle.Alloc(data, GCHandleType.Pinned);

            value.data = dataHandle.AddrOfPinnedObject();

            // A 1-D array is described with sizes {1, n}, so numDimensions is set to 2.
            int[] size = new int[] { 1, data.Length };
            sizeHandle = GCHandle.Alloc(size, GCHandleType.Pinned);

            value.size = sizeHandle.AddrOfPinnedObject();

            value.allocatedSize = data.Length;

            value.numDimensions = 2;

            // The buffer is the pinned managed array rather than native memory, so canFreeData is
            // false.
            value.canFreeData = false;
        }

        public emxArray_real_T_Wrapper(double[,] data)
        {
            var size0 = data.GetLength(0);
            var size1 = data.GetLength(1);

            // Pinning a rectangular array yields the address of its first element, with elements
            // laid out in .NET row-major order, and the sizes record rows then columns. Example: a
            // 3 by 4 array gives size {3, 4} and allocatedSize 12.
            dataHandle = GCHandle.Alloc(data, GCHandleType.Pinned);

            value.data = dataHandle.AddrOfPinnedObject();

            int[] size = new int[] { size0, size1 };
            sizeHandle = GCHandle.Alloc(size, GCHandleType.Pinned);

            value.size = sizeHandle.AddrOfPinnedObject();

            value.allocatedSize = size1 * size0;

            value.numDimensions = 2;

            value.canFreeData = false;
        }

        public emxArray_real_T_Wrapper(double[,,] data)
        {
            var size0 = data.GetLength(0);
            var size1 = data.GetLength(1);
            var size2 = data.GetLength(2);

            dataHandle = GCHandle.Alloc(data, GCHandleType.Pinned);

            value.data = dataHandle.AddrOfPinnedObject();

            int[] size = new int[] { size0, size1, size2 };
            sizeHandle = GCHandle.Alloc(size, GCHandleType.Pinned);

            value.size = sizeHandle.AddrOfPinnedObject();

            // Example: dimensions 2, 3 and 4 give allocatedSize 24 and numDimensions 3.
            value.allocatedSize = size1 * size0 * size2;

            value.numDimensions = 3;

            value.canFreeData = false;

        }

        public void Dispose()
        {
            // The IsAllocated checks let repeated Dispose calls skip handles that are already
            // freed.
            if (dataHandle.IsAllocated)
                dataHandle.Free();
            if (sizeHandle.IsAllocated)
                sizeHandle.Free();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Unpins both arrays when the wrapper is collected without Dispose having been called.
        /// </summary>
        ~emxArray_real_T_Wrapper()
        {
            Dispose();
        }
    }
}
