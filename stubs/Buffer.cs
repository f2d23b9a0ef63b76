// Stand-in for the Windows Runtime's event delegate, byte buffer and buffer helpers, which no machine
// here has. Only what BLE_Control.cs calls.
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
    }

    /// <summary>
    /// A buffer over the bytes it was made from; CopyToByteArray hands out a copy.
    /// </summary>
    internal class ByteBuffer : IBuffer
    {
        internal readonly byte[] Bytes;

        internal ByteBuffer(byte[] bytes)
        {
            Bytes = bytes;
        }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class BufferExtensions
    {
        public static IBuffer AsBuffer(this byte[] source)
        {
            return new ByteBuffer(source);
        }
    }
}

namespace Windows.Security.Cryptography
{
    public static class CryptographicBuffer
    {
        public static void CopyToByteArray(IBuffer buffer, out byte[] value)
        {
            value = (byte[])((ByteBuffer)buffer).Bytes.Clone();
        }
    }
}
