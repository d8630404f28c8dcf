// Stand-in for Windows' Bluetooth API: the Windows.Foundation members that ble-cli calls, for builds off Windows.
// Every operation of the stand-in completes at once.
using System.Runtime.CompilerServices;

namespace Windows.Foundation;

public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

/// <summary>
/// Unlike Windows, this interface has only AsTask and GetAwaiter: no Status, Completed or
/// GetResults.
/// </summary>
public interface IAsyncOperation<TResult>
{
    Task<TResult> AsTask();

    TaskAwaiter<TResult> GetAwaiter() => AsTask().GetAwaiter();
}

internal sealed class CompletedOperation<TResult>(TResult result) : IAsyncOperation<TResult>
{
    public Task<TResult> AsTask() => Task.FromResult(result);
}
