// Stand-in for Windows' Bluetooth API: the IBuffer that GATT values arrive in, for builds off Windows.
namespace Windows.Storage.Streams;

/// <summary>
/// Empty here, unlike Windows' IBuffer, which has Capacity and Length.
/// </summary>
public interface IBuffer
{
}

internal sealed class ByteBuffer(byte[] bytes) : IBuffer
{
    public byte[] Bytes => bytes;
}
