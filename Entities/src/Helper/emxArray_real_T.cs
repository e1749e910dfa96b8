using System;
using System.Runtime.InteropServices;

namespace Entities.Helper
{
    /// <summary>
    /// Layout of a generated-code dynamic array of doubles: data and size pointers, the element
    /// count allocated, the number of dimensions and whether the native side may free the data.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct emxArray_real_T
    {
        public IntPtr data;
        public IntPtr size;
        public int allocatedSize;
        public int numDimensions;
        [MarshalAs(UnmanagedType.U1)]
        public bool canFreeData;
    }
}
