// Stand-in for the Windows Runtime types that LibBLE calls beside Bluetooth (the event handler, buffers,
// CryptographicBuffer and device information): they exist only on Windows. The buffers hold real bytes.
using System.Text;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        /// <summary>
        /// Wraps the array, as Windows does; ToArray copies the bytes out.
        /// </summary>
        public static IBuffer AsBuffer(this byte[] source)
        {
            return new ArrayBuffer(source);
        }

        public static byte[] ToArray(this IBuffer source)
        {
            return (byte[])((ArrayBuffer)source).Bytes.Clone();
        }

        private class ArrayBuffer : IBuffer
        {
            public ArrayBuffer(byte[] bytes) { Bytes = bytes; }
            public byte[] Bytes { get; }
            public uint Length => (uint)Bytes.Length;
        }
    }
}

namespace Windows.Security.Cryptography
{
    public enum BinaryStringEncoding
    {
        Utf8
    }

    public static class CryptographicBuffer
    {
        public static IBuffer ConvertStringToBinary(string value, BinaryStringEncoding encoding)
        {
            return Encoding.UTF8.GetBytes(value).AsBuffer();
        }

        public static void CopyToByteArray(IBuffer buffer, out byte[] value)
        {
            value = buffer.ToArray();
        }
    }
}

namespace Windows.Devices.Enumeration
{
    public enum DeviceAccessStatus
    {
        Allowed = 1
    }

    public class DeviceInformation
    {
        internal DeviceInformation(string id) { Id = id; }
        public string Id { get; }
    }
}
