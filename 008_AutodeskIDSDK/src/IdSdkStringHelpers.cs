/*
 * Provides the pinned byte buffers that carry strings between managed and native code.
 * FixedBufferByteArray allocates and pins an array. IdSdkStringFixedBufferInitializer points an
 * idsdk_string at that array, either empty for native code to fill or pre-filled with a UTF-8
 * value and a zero terminator, and Value decodes it up to the first zero byte. Every instance must
 * be disposed after the native call, which Client does with using blocks.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Text;

namespace Autodesk.IDSDK
{
    internal sealed class FixedBufferByteArray : IDisposable
    {
        private readonly GCHandle _gcHandle;

        public FixedBufferByteArray([SuppressMessage("ReSharper", "VariableHidesOuterVariable")] int size)
        {
            // Sizes below 1 are rejected before anything is allocated or pinned.
            if (size < 1) throw new ArgumentOutOfRangeException(nameof(size));
            ByteArray = new byte[size];
            // Pinning stops the garbage collector from moving the array, so the address in Buffer
            // stays valid until Dispose frees the handle.
            _gcHandle = GCHandle.Alloc(ByteArray, GCHandleType.Pinned);
        }

        public unsafe byte* Buffer => (byte*)_gcHandle.AddrOfPinnedObject();

        public byte[] ByteArray { get; }

        public void Dispose()
        {
            _gcHandle.Free();
        }
    }

    internal sealed class IdSdkStringFixedBufferInitializer : IDisposable
    {
        private readonly FixedBufferByteArray _fixedBufferbyteArray;

        private byte[] ByteArray => _fixedBufferbyteArray.ByteArray;

        public string Value => ConvertNullTerminatedByteArrayToString(ByteArray);

        // This method is uses to create a buffer to recieve a string from native code.
        // ReSharper disable once SuggestBaseTypeForParameter
        public unsafe IdSdkStringFixedBufferInitializer(ref idsdk_string idSdkString, int size)
        {
            _fixedBufferbyteArray = new FixedBufferByteArray(size);
            // The new array is all zeros, so buffer_size gives native code the capacity, and any
            // bytes it leaves unwritten read as terminators.
            idSdkString.buffer_size = size;
            idSdkString.buffer = _fixedBufferbyteArray.Buffer;
        }

        // This method is uses to create string input buffer to send a string to native code.
        public IdSdkStringFixedBufferInitializer(ref idsdk_string idSdkString, string value) :
            this(ref idSdkString, Encoding.UTF8.GetByteCount(value) + 1)
        {
            // Only the encoded bytes are written, and the final byte keeps its zero value to end
            // the string. For "hé", GetByteCount is 3, the buffer is 4 bytes, and byte 3 stays 0.
            Encoding.UTF8.GetBytes(value, 0, value.Length, ByteArray, 0);
        }

        public void Dispose()
        {
            _fixedBufferbyteArray.Dispose();
        }

        [SuppressMessage("ReSharper", "VariableHidesOuterVariable")]
        static string ConvertNullTerminatedByteArrayToString(byte[] byteArray)
        {
            // The whole array is decoded before cutting, so a buffer with no zero byte is returned
            // in full; the bytes 'h', 'i', 0, 0 give "hi".
            var convString = Encoding.UTF8.GetString(byteArray);
            var index = convString.IndexOf('\0');
            if (index >= 0) convString = convString.Remove(index);
            return convString;
        }
    }
}
