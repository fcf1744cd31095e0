using System;
using System.Runtime.InteropServices;

namespace GeneCommon
{
    public static class GeneByteConvert
    {
        /// <summary>
        /// Copies a struct through unmanaged memory, so the bytes follow the marshalled layout.
        /// </summary>
        public static byte[] StructToBytes(Object structObj)
        {
            int size = Marshal.SizeOf(structObj);
            IntPtr structPtr = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.StructureToPtr(structObj, structPtr, false);
                byte[] bytes = new byte[size];
                Marshal.Copy(structPtr, bytes, 0, size);
                return bytes;
            }
            finally
            {
                Marshal.FreeHGlobal(structPtr);
            }
        }
    }
}
