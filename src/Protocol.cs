/*
 * Declares the wire vocabulary shared by request handling and DeviceConnection: method names,
 * notification names, connection-state strings, and the parameter, result and notification types.
 * Requests map to a Request/Response pair by method name, and the host pushes notification objects
 * under the NotificationMethods names. The classes hold data only, with empty-string or null
 * defaults, and no behaviour.
 */
namespace BleCli;

/// <summary>
/// JSON-RPCメソッド名の定数定義
/// </summary>
public static class RequestMethods
{
    /// <summary>
    /// These strings are what clients send as the request method, so renaming one changes the
    /// protocol.
    /// </summary>
    public const string Scan = "scan";
    public const string StopScan = "stopScan";
    public const string Connect = "connect";
    public const string Disconnect = "disconnect";
    public const string ReadBatteryLevel = "readBatteryLevel";
}

/// <summary>
/// JSON-RPC通知メソッド名の定数定義（ホスト→クライアント）
/// </summary>
public static class NotificationMethods
{
    /// <summary>
    /// DeviceConnection sends heartRate, batteryLevel and connectionStateChanged; the log
    /// notification reaches it through BleService.Log.
    /// </summary>
    public const string DeviceFound = "deviceFound";
    public const string HeartRate = "heartRate";
    public const string BatteryLevel = "batteryLevel";
    public const string ConnectionStateChanged = "connectionStateChanged";
    public const string Log = "log";
}

/// <summary>
/// 接続状態の文字列定数
/// </summary>
public static class ConnectionState
{
    /// <summary>
    /// DeviceConnection sends Connecting on the first attempt, Reconnecting when a live link drops,
    /// Connected after setup, and Disconnected once after teardown.
    /// </summary>
    public const string Connecting = "connecting";
    public const string Connected = "connected";
    public const string Disconnected = "disconnected";
    public const string Reconnecting = "reconnecting";
}

/// <summary>scan のパラメータ</summary>
internal class ScanRequest
{
    /// <summary>スキャン時間（ミリ秒、省略時 10000）</summary>
    public int? Duration { get; set; }

    /// <summary>Heart Rate サービスを広告するデバイスのみ（省略時 false）</summary>
    public bool? HeartRateOnly { get; set; }
}

/// <summary>scan の結果</summary>
internal class ScanResponse
{
    /// <summary>
    /// Initialized to an empty list, so a scan that finds nothing still returns a list.
    /// </summary>
    public List<BleDevice> Devices { get; set; } = new();
}

/// <summary>スキャンで検出したデバイス</summary>
internal class BleDevice
{
    public string Address { get; set; } = "";
    public string? Name { get; set; }
}

/// <summary>stopScan のパラメータ</summary>
internal class StopScanRequest
{
}

/// <summary>stopScan の結果</summary>
internal class StopScanResponse
{
}

/// <summary>connect のパラメータ</summary>
internal class ConnectRequest
{
    public string? Address { get; set; }
}

/// <summary>connect の結果</summary>
internal class ConnectResponse
{
    public string Address { get; set; } = "";
    public string? Name { get; set; }
}

/// <summary>disconnect のパラメータ</summary>
internal class DisconnectRequest
{
    public string? Address { get; set; }
}

/// <summary>disconnect の結果</summary>
internal class DisconnectResponse
{
}

/// <summary>readBatteryLevel のパラメータ</summary>
internal class ReadBatteryLevelRequest
{
    public string? Address { get; set; }
}

/// <summary>readBatteryLevel の結果（読めない場合は null）</summary>
internal class ReadBatteryLevelResponse
{
    /// <summary>
    /// Null when DeviceConnection.ReadBatteryLevelAsync cannot read a value; otherwise 0–100 after
    /// clamping.
    /// </summary>
    public int? BatteryLevel { get; set; }
}

/// <summary>deviceFound 通知</summary>
internal class DeviceFoundNotification
{
    public string Address { get; set; } = "";
    public string? Name { get; set; }
}

/// <summary>heartRate 通知</summary>
internal class HeartRateNotification
{
    public string Address { get; set; } = "";
    /// <summary>
    /// DeviceConnection sends this only for a parsed value above zero.
    /// </summary>
    public int HeartRate { get; set; }
}

/// <summary>batteryLevel 通知</summary>
internal class BatteryLevelNotification
{
    public string Address { get; set; } = "";
    /// <summary>
    /// Taken from the first byte of the characteristic value and clamped to 0–100.
    /// </summary>
    public int BatteryLevel { get; set; }
}

/// <summary>connectionStateChanged 通知（State は ConnectionState の値）</summary>
internal class ConnectionStateChangedNotification
{
    public string Address { get; set; } = "";
    /// <summary>
    /// Holds one of the ConnectionState constants.
    /// </summary>
    public string State { get; set; } = "";
}

/// <summary>log 通知</summary>
internal class LogNotification
{
    public string Level { get; set; } = "";
    public string Category { get; set; } = "";
    public string Message { get; set; } = "";
}
