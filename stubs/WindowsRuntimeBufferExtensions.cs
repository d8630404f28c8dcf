// Stand-in for Windows' Bluetooth API: IBuffer.ToArray(), for builds off Windows.
using Windows.Storage.Streams;

namespace System.Runtime.InteropServices.WindowsRuntime;

public static class WindowsRuntimeBufferExtensions
{
    public static byte[] ToArray(this IBuffer source) => ((ByteBuffer)source).Bytes.ToArray();
}
