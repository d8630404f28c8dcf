/*
 * Defines the numeric error codes and the exception that carries one, so a failure anywhere in
 * request handling can be thrown and reported with its code and message. Factory methods fix the
 * code and message format for each application error.
 */
namespace BleCli;

/// <summary>
/// JSON-RPC エラーコード定数
/// </summary>
public static class JsonRpcErrorCodes
{
    // 標準エラーコード（予約済み範囲）
    public const int ParseError = -32700;
    /// <summary>
    /// These negative codes are the ones the JSON-RPC 2.0 specification reserves for protocol-level
    /// errors.
    /// </summary>
    public const int InvalidRequest = -32600;
    public const int MethodNotFound = -32601;
    public const int InvalidParams = -32602;
    public const int InternalError = -32603;

    // アプリケーション定義エラーコード
    public const int DeviceNotFound = 1001;
    /// <summary>
    /// Application codes are positive, so they never collide with the reserved negative range.
    /// </summary>
    public const int ConnectionFailed = 1002;
    public const int AlreadyConnected = 1003;
    public const int NotConnected = 1004;
    public const int ScanInProgress = 1005;
    public const int SubscriptionFailed = 1006;
    public const int BluetoothUnavailable = 1007;
    public const int BluetoothAdapterNotFound = 1010;
    public const int BluetoothRadioNotFound = 1011;
    public const int BluetoothOff = 1012;
    public const int BluetoothDisabled = 1013;
}

/// <summary>
/// JSON-RPC エラー応答として返す例外（Code と Message がそのまま error になる）
/// </summary>
internal class JsonRpcException : Exception
{
    public int Code { get; }

    /// <summary>
    /// The message passed here becomes Exception.Message and is reported alongside Code.
    /// </summary>
    public JsonRpcException(int code, string message) : base(message)
    {
        Code = code;
    }

    public static JsonRpcException ScanInProgress() =>
        new(JsonRpcErrorCodes.ScanInProgress, "Scan already in progress");

    public static JsonRpcException AlreadyConnected(string address) =>
        new(JsonRpcErrorCodes.AlreadyConnected, $"Already connected: {address}");

    public static JsonRpcException NotConnected(string address) =>
        new(JsonRpcErrorCodes.NotConnected, $"Not connected: {address}");

    public static JsonRpcException DeviceNotFound(string address) =>
        new(JsonRpcErrorCodes.DeviceNotFound, $"Device not found: {address}");

    /// <summary>
    /// The reason text is used as the whole message, unlike the address-based factories, which add
    /// a fixed prefix.
    /// </summary>
    public static JsonRpcException ConnectionFailed(string reason) =>
        new(JsonRpcErrorCodes.ConnectionFailed, reason);

    public static JsonRpcException SubscriptionFailed(string reason) =>
        new(JsonRpcErrorCodes.SubscriptionFailed, reason);
}
