namespace BleCli;

/// <summary>
/// JSON-RPCメソッド名の定数定義
/// </summary>
public static class RequestMethods
{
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
    public const string Connecting = "connecting";
    public const string Connected = "connected";
    public const string Disconnected = "disconnected";
    public const string Reconnecting = "reconnecting";
}
