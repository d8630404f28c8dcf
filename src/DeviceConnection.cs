/*
 * Keeps one Windows BLE connection to a device at a fixed address. It opens the device, finds the
 * Heart Rate service and its measurement characteristic, turns on notifications, and forwards each
 * parsed reading to the JSON-RPC server as a heartRate notification. Battery level is subscribed
 * to or read on demand when the device offers it, and a missing battery service never fails the
 * connection. ConnectAsync makes one attempt and then starts a background loop that retries with
 * exponential backoff whenever the connected flag is cleared. A semaphore serializes attempts
 * against teardown, and a one-shot disposed flag plus a shared cancellation token stop pending
 * work on DisconnectAsync or DisposeAsync.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Foundation;

namespace BleCli;

/// <summary>
/// 単一のBLEデバイスへの接続を管理するクラス
/// 検出・接続・切断の責務を持つ
/// </summary>
internal class DeviceConnection : IAsyncDisposable
{
    private readonly JsonRpcServer _server;
    private readonly BleService _bleService;
    private readonly string _address;
    /// <summary>
    /// Numeric form of the address, which BluetoothLEDevice.FromBluetoothAddressAsync takes;
    /// computed once by ParseAddress in the constructor.
    /// </summary>
    private readonly ulong _addressNum;

    // BLE related
    private BluetoothLEDevice? _device;
    /// <summary>
    /// Set only after discovery succeeds and nulled again by CleanupConnection, which unsubscribes
    /// and disposes them.
    /// </summary>
    private GattDeviceService? _hrService;
    private GattCharacteristic? _hrCharacteristic;

    /// <summary>
    /// Bounds every awaited WinRT call; WaitAsync throws TimeoutException after 15 s, which aborts
    /// the current connect attempt like any other failure.
    /// </summary>
    private static readonly TimeSpan BleOperationTimeout = TimeSpan.FromSeconds(15);

    // Heart Rate GATT UUIDs
    private static readonly Guid HeartRateServiceUuid = Guid.Parse("0000180d-0000-1000-8000-00805f9b34fb");
    private static readonly Guid HeartRateMeasurementUuid = Guid.Parse("00002a37-0000-1000-8000-00805f9b34fb");
    private static readonly Guid BatteryServiceUuid = Guid.Parse("0000180f-0000-1000-8000-00805f9b34fb");
    private static readonly Guid BatteryLevelUuid = Guid.Parse("00002a19-0000-1000-8000-00805f9b34fb");

    // Battery service related
    private GattDeviceService? _batteryService;
    /// <summary>
    /// Stays null on devices without the battery service or level characteristic;
    /// ReadBatteryLevelAsync then returns null.
    /// </summary>
    private GattCharacteristic? _batteryCharacteristic;

    // Event handlers (saved for deregistration)
    private TypedEventHandler<BluetoothLEDevice, object>? _connectionHandler;
    /// <summary>
    /// Kept in fields because removing an event handler needs the same delegate instance that was
    /// added.
    /// </summary>
    private TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs>? _valueHandler;
    private TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs>? _batteryValueHandler;

    // Reconnection management (内部状態)
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// One slot, so at most one ConnectInternalAsync or disconnect cleanup touches the BLE objects
    /// at a time.
    /// </summary>
    private readonly SemaphoreSlim _connectionLock = new(1, 1);
    /// <summary>
    /// Stored so DisconnectAsync can wait for the loop to end before cleaning up.
    /// </summary>
    private Task? _reconnectionTask;
    private volatile bool _shouldReconnect = true;
    /// <summary>
    /// Volatile because it is read and written from WinRT event threads and the reconnection loop;
    /// true only after full setup, and false tells the loop to reconnect.
    /// </summary>
    private volatile bool _isConnected;
    /// <summary>
    /// An int rather than a bool so Interlocked.CompareExchange can switch it from 0 to 1 exactly
    /// once.
    /// </summary>
    private int _disposed;

    /// <summary>デバイス名（接続後に取得）</summary>
    public string? DeviceName { get; private set; }

    private bool IsDisposed => Volatile.Read(ref _disposed) != 0;

    /// <summary>共通ログ送信メソッド（BleService 経由で log 通知、カテゴリ connect）</summary>
    private void Log(string level, string message)
    {
        // Every message from this class uses the "connect" category.
        _bleService.Log(level, "connect", message);
    }

    /// <summary>
    /// ParseAddress runs here, so an address with non-hex characters throws FormatException from
    /// the constructor instead of during connect.
    /// </summary>
    public DeviceConnection(JsonRpcServer server, string address, BleService bleService)
    {
        _server = server;
        _address = address;
        _addressNum = ParseAddress(address);
        _bleService = bleService;
    }

    /// <summary>
    /// デバイスに接続（自動再接続付き）
    /// </summary>
    public async Task ConnectAsync()
    {
        Log("info", $"connection attempt started: address={_address}");
        // Connecting is sent once, before the first attempt; later losses are reported as
        // Reconnecting by the status handler instead.
        _server.SendNotification(NotificationMethods.ConnectionStateChanged, new ConnectionStateChangedNotification
        {
            Address = _address,
            State = ConnectionState.Connecting
        });

        // If this first attempt throws (device missing, no service, timeout), the exception
        // reaches the caller and the reconnection loop is never started.
        await ConnectInternalAsync();

        // 切断検知時の自動再接続ループを開始
        _reconnectionTask = ReconnectionLoopAsync();
    }

    /// <summary>
    /// 一回の接続試行（GATT接続+サブスクライブ）
    /// </summary>
    private async Task ConnectInternalAsync()
    {
        // 切断処理中の競合防止
        await _connectionLock.WaitAsync(_cts.Token);
        // The lock is taken before the try, so the finally releases only a held lock; a cancelled
        // wait throws without touching it.
        try
        {
            // DisconnectAsync sets the disposed flag before taking the lock, so an attempt that
            // was waiting returns here without opening the device.
            if (IsDisposed) return;

            // 以前の接続をクリーンアップ
            CleanupConnection();

            // CleanupConnection has just released any previous device, handlers and services, so a
            // retry starts from nothing.
            _device = await BluetoothLEDevice.FromBluetoothAddressAsync(_addressNum)
                .AsTask().WaitAsync(BleOperationTimeout, _cts.Token);

            // A null device means Windows could not resolve the address.
            if (_device == null)
            {
                Log("error", $"FromBluetoothAddressAsync returned null for address={_address}");
                throw JsonRpcException.DeviceNotFound(_address);
            }

            DeviceName = _device.Name;
            Log("info", $"FromBluetoothAddressAsync success: address={_address}, name={DeviceName ?? "(none)"}");

            // 切断検知ハンドラ
            _connectionHandler = (sender, args) =>
            {
                // Acts only when _isConnected is already true, so status changes during setup, or
                // after cleanup has cleared the flag, send nothing; the loop sees the cleared flag
                // on its next tick.
                if (sender.ConnectionStatus == BluetoothConnectionStatus.Disconnected && _isConnected)
                {
                    _isConnected = false;
                    if (_shouldReconnect && !IsDisposed)
                    {
                        Log("info", $"connection lost, entering reconnection: address={_address}");
                        _server.SendNotification(NotificationMethods.ConnectionStateChanged,
                            new ConnectionStateChangedNotification
                            {
                                Address = _address,
                                State = ConnectionState.Reconnecting
                            });
                    }
                }
            };
            _device.ConnectionStatusChanged += _connectionHandler;

            // Heart Rate サービスをリトライ付きで探索
            GattDeviceServicesResult? servicesResult = null;
            // Up to 5 uncached lookups, with a 2 s pause after each failed one, including the
            // last. A timeout or cancellation on any lookup throws out of the loop instead of
            // retrying.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                Log("info", $"GATT service discovery: attempt {attempt + 1}/5, address={_address}");

                servicesResult = await _device.GetGattServicesForUuidAsync(
                    HeartRateServiceUuid, BluetoothCacheMode.Uncached)
                    .AsTask().WaitAsync(BleOperationTimeout, _cts.Token);

                Log("info", $"GATT service discovery: status={servicesResult.Status}, services found={servicesResult.Services.Count}");

                if (servicesResult.Status == GattCommunicationStatus.Success && servicesResult.Services.Count > 0)
                {
                    break; // 成功
                }

                // リトライ前に待機
                await Task.Delay(2000, _cts.Token);
            }

            // 見つからない場合は診断用に全サービスを列挙してから失敗
            if (servicesResult == null || servicesResult.Status != GattCommunicationStatus.Success || servicesResult.Services.Count == 0)
            {
                // Lists all services only to log their UUIDs; any failure here is logged and
                // swallowed, so the same ConnectionFailed is thrown either way.
                try
                {
                    var allServices = await _device.GetGattServicesAsync(BluetoothCacheMode.Uncached)
                        .AsTask().WaitAsync(BleOperationTimeout, _cts.Token);

                    var uuids = allServices.Services.Select(s => s.Uuid.ToString()).ToList();
                    Log("error", $"Heart Rate service not found. Available services: [{string.Join(", ", uuids)}]");
                    foreach (var svc in allServices.Services)
                    {
                        // None of the enumerated services is kept, so each is disposed.
                        svc.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    Log("error", $"Heart Rate service not found. Failed to enumerate services: {ex.Message}");
                }
                throw JsonRpcException.ConnectionFailed("Heart Rate service not found");
            }

            // The first match is used; the extra instances are disposed below because the class
            // holds only one.
            _hrService = servicesResult.Services[0];

            // 他のサービスを解放
            for (int i = 1; i < servicesResult.Services.Count; i++)
            {
                servicesResult.Services[i].Dispose();
            }

            // HR Measurement 特性の探索
            var charResult = await _hrService.GetCharacteristicsForUuidAsync(
                HeartRateMeasurementUuid, BluetoothCacheMode.Uncached)
                .AsTask().WaitAsync(BleOperationTimeout, _cts.Token);

            if (charResult.Status != GattCommunicationStatus.Success || charResult.Characteristics.Count == 0)
            {
                Log("error", $"HR characteristic not found: status={charResult.Status}");
                throw JsonRpcException.ConnectionFailed("Heart Rate Measurement characteristic not found");
            }

            Log("info", $"HR characteristic found: address={_address}");
            _hrCharacteristic = charResult.Characteristics[0];

            // 心拍数値コールバック
            _valueHandler = (sender, eventArgs) =>
            {
                if (IsDisposed) return;
                // ParseHeartRate returns 0 for short payloads, and the check below drops 0, so
                // malformed packets produce no notification.
                int hr = ParseHeartRate(eventArgs.CharacteristicValue.ToArray());
                if (hr > 0)
                {
                    _server.SendNotification(NotificationMethods.HeartRate, new HeartRateNotification
                    {
                        Address = _address,
                        HeartRate = hr
                    });
                }
            };
            // Attached before the descriptor write, so notifications that start right after
            // subscribing already have a listener.
            _hrCharacteristic.ValueChanged += _valueHandler;

            // サブスクライブ（通知開始）
            var writeResult = await _hrCharacteristic
                .WriteClientCharacteristicConfigurationDescriptorAsync(
                    GattClientCharacteristicConfigurationDescriptorValue.Notify)
                .AsTask().WaitAsync(BleOperationTimeout, _cts.Token);

            if (writeResult != GattCommunicationStatus.Success)
            {
                Log("error", $"CCCD notification subscription failed: status={writeResult}");
                throw JsonRpcException.SubscriptionFailed($"Failed to subscribe: {writeResult}");
            }

            Log("info", $"CCCD notification subscription success: address={_address}");

            // バッテリーサービスの購読試行（オプショナル：対応デバイスのみ）
            await TrySubscribeBatteryAsync();

            // Set only after every step has succeeded; from here on, a Disconnected status makes
            // the handler report Reconnecting.
            _isConnected = true;

            // A disconnect that began during setup suppresses the Connected notification.
            if (!IsDisposed)
            {
                Log("info", $"connected successfully: address={_address}, name={DeviceName ?? "(none)"}");
                _server.SendNotification(NotificationMethods.ConnectionStateChanged,
                    new ConnectionStateChangedNotification
                    {
                        Address = _address,
                        State = ConnectionState.Connected
                    });
            }
        }
        catch (Exception ex)
        {
            // Every failure, including timeouts and cancellation, tears down partial state before
            // rethrowing, so the next attempt starts clean.
            Log("error", $"connection failed: address={_address}, reason={ex.Message}");
            CleanupConnection();
            throw;
        }
        finally
        {
            _connectionLock.Release();
        }
    }

    /// <summary>
    /// 自動再接続ループ（指数バックオフ付き）
    /// </summary>
    private async Task ReconnectionLoopAsync()
    {
        // Backoff delays run 3000, 6000, 12000, 24000, 48000 ms and are then capped at 60000; a
        // successful reconnect resets them to 3000.
        const int initialDelayMs = 3000;
        const int maxDelayMs = 60000;
        int delayMs = initialDelayMs;
        int attempt = 0;

        while (_shouldReconnect && !_cts.Token.IsCancellationRequested && !IsDisposed)
        {
            try
            {
                // The loop waits even while connected, so it checks _isConnected every delayMs
                // (every 3 s after a success) and attempts only when the flag is false.
                await Task.Delay(delayMs, _cts.Token);

                if (_isConnected || !_shouldReconnect || IsDisposed)
                    continue;

                attempt++;
                Log("info", $"reconnect attempt {attempt}, backoff={delayMs}ms, address={_address}");

                try
                {
                    await ConnectInternalAsync();
                    Log("info", $"reconnect success: address={_address}");
                    // 成功したらバックオフをリセット
                    delayMs = initialDelayMs;
                    attempt = 0;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation comes from DisconnectAsync, so the loop ends without logging.
                    return;
                }
                catch (Exception ex)
                {
                    Log("warn", $"reconnect failed: address={_address}, reason={ex.Message}");
                    // Example: a failure at 48000 ms gives min(96000, 60000) = 60000.
                    delayMs = Math.Min(delayMs * 2, maxDelayMs);
                }
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    /// <summary>
    /// 切断
    /// </summary>
    public async Task DisconnectAsync()
    {
        // 二重切断防止
        if (Interlocked.CompareExchange(ref _disposed, 1, 0) != 0) return;

        // The CompareExchange above lets only the first caller proceed. Setting _disposed before
        // anything else also makes event callbacks and any attempt waiting on the lock return
        // early.
        Log("info", $"disconnect requested: address={_address}");

        _shouldReconnect = false;
        // Cancelling interrupts pending Task.Delay and WaitAsync calls in both the loop and
        // ConnectInternalAsync.
        _cts.Cancel();

        // 再接続ループの終了を待つ（最大5秒）
        if (_reconnectionTask != null)
        {
            try
            {
                // A bounded wait whose timeout or exceptions are swallowed, because cleanup must
                // go ahead regardless.
                await _reconnectionTask.WaitAsync(TimeSpan.FromSeconds(5));
            }
            catch { }
        }

        // Cleanup runs even if the lock is not obtained within 5 s; Release is guarded so only an
        // acquired slot is given back.
        var lockAcquired = await _connectionLock.WaitAsync(TimeSpan.FromSeconds(5));
        try
        {
            CleanupConnection();
        }
        finally
        {
            if (lockAcquired)
                _connectionLock.Release();
        }

        Log("info", $"cleanup completed: address={_address}");
        // Sent once per instance, after cleanup, because the disposed flag admits only one caller.
        _server.SendNotification(NotificationMethods.ConnectionStateChanged,
            new ConnectionStateChangedNotification
            {
                Address = _address,
                State = ConnectionState.Disconnected
            });
    }

    /// <summary>
    /// バッテリーサービスの購読を試行する（オプショナル：対応デバイスのみ）。
    /// Battery Service (0x180F) を持たないデバイスもあるため、失敗しても例外を伝播させない。
    /// </summary>
    private async Task TrySubscribeBatteryAsync()
    {
        // Also called within ConnectInternalAsync while the lock is held, after heart-rate
        // notifications are enabled.
        if (_device == null || IsDisposed) return;

        try
        {
            var batteryResult = await _device.GetGattServicesForUuidAsync(
                BatteryServiceUuid, BluetoothCacheMode.Uncached)
                .AsTask().WaitAsync(BleOperationTimeout, _cts.Token);

            // A missing battery service is normal; the method returns with the battery fields
            // null, and the heart-rate connection still succeeds.
            if (batteryResult.Status != GattCommunicationStatus.Success
                || batteryResult.Services.Count == 0)
            {
                // バッテリーサービス非対応は情報ログで記録
                Log("info", $"battery service not available: address={_address}");
                return;
            }

            _batteryService = batteryResult.Services[0];

            // 他のサービスを解放
            foreach (var s in batteryResult.Services.Skip(1))
            {
                s.Dispose();
            }

            // バッテリーレベル特性を探索
            var levelResult = await _batteryService.GetCharacteristicsForUuidAsync(
                BatteryLevelUuid, BluetoothCacheMode.Uncached)
                .AsTask().WaitAsync(BleOperationTimeout, _cts.Token);

            if (levelResult.Status != GattCommunicationStatus.Success
                || levelResult.Characteristics.Count == 0)
            {
                Log("info", $"battery level characteristic not found: address={_address}");
                _batteryService.Dispose();
                _batteryService = null;
                return;
            }

            _batteryCharacteristic = levelResult.Characteristics[0];

            // Notifyプロパティのチェック
            var properties = _batteryCharacteristic.CharacteristicProperties;
            // When Notify is absent or the descriptor write fails, the characteristic is still
            // kept so ReadBatteryLevelAsync can poll it.
            if (properties.HasFlag(GattCharacteristicProperties.Notify))
            {
                // バッテリー通知コールバック
                _batteryValueHandler = (sender, eventArgs) =>
                {
                    // Every exception is swallowed here because the handler runs on a WinRT
                    // callback thread, where nothing would catch it.
                    try
                    {
                        if (IsDisposed) return;
                        var data = eventArgs.CharacteristicValue?.ToArray();
                        if (data is null || data.Length < 1) return;

                        // The first byte is the percentage; out-of-range values are clamped, e.g.
                        // 150 becomes 100.
                        int batteryLevel = Math.Clamp((int)data[0], 0, 100);
                        _server.SendNotification(NotificationMethods.BatteryLevel,
                            new BatteryLevelNotification
                            {
                                Address = _address,
                                BatteryLevel = batteryLevel
                            });
                    }
                    catch { }
                };
                _batteryCharacteristic.ValueChanged += _batteryValueHandler;

                var batteryWriteResult = await _batteryCharacteristic
                    .WriteClientCharacteristicConfigurationDescriptorAsync(
                        GattClientCharacteristicConfigurationDescriptorValue.Notify)
                    .AsTask().WaitAsync(BleOperationTimeout, _cts.Token);

                if (batteryWriteResult == GattCommunicationStatus.Success)
                {
                    Log("info", $"battery level notifications subscribed: address={_address}");
                }
                else
                {
                    Log("info", $"battery level CCCD write failed (read-only is fine): status={batteryWriteResult}, address={_address}");
                    // Notify非対応はバグではない。情報ログで記録。_batteryCharacteristicは保持する（readBatteryLevel用）
                }
            }
            else
            {
                Log("info", $"battery level characteristic does not support notify: address={_address}");
                // readBatteryLevelのみ対応の可能性があるため、_batteryCharacteristicは保持する
            }
        }
        catch (OperationCanceledException)
        {
            // Catching cancellation here lets ConnectInternalAsync go on after a partial battery
            // setup has been released.
            Log("info", $"battery setup cancelled (disconnect in progress): address={_address}");
            CleanupBattery();
        }
        catch (Exception ex)
        {
            // バッテリーサービス非対応は正常。警告として記録。
            Log("warn", $"battery service setup failed (non-critical): address={_address}, reason={ex.Message}");
            CleanupBattery();
        }
    }

    /// <summary>
    /// バッテリーレベルをオンデマンドで読み取る（通知なしのデバイスでも値を取得可能。Read特性を持つデバイスのみ対応）
    /// </summary>
    public async Task<int?> ReadBatteryLevelAsync()
    {
        // A local copy, so a concurrent cleanup that nulls the field does not affect the read
        // already in progress.
        var characteristic = _batteryCharacteristic;
        if (characteristic == null || IsDisposed) return null;

        try
        {
            var readResult = await characteristic.ReadValueAsync(BluetoothCacheMode.Uncached)
                .AsTask().WaitAsync(BleOperationTimeout, _cts.Token);

            if (readResult.Status != GattCommunicationStatus.Success)
            {
                Log("warn", $"battery level read failed: status={readResult.Status}, address={_address}");
                return null;
            }

            var data = readResult.Value.ToArray();
            if (data.Length < 1) return null;

            // Same decoding and clamping as the notification handler, so read and pushed values
            // agree.
            int batteryLevel = Math.Clamp((int)data[0], 0, 100);
            Log("info", $"battery level read: {batteryLevel}%, address={_address}");
            return batteryLevel;
        }
        catch (OperationCanceledException)
        {
            // 切断中の正常な経路
            return null;
        }
        catch (Exception ex)
        {
            Log("warn", $"battery level read error: address={_address}, reason={ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// バッテリーサービス関連リソースのクリーンアップ（データ状態のリセット付き）
    /// </summary>
    private void CleanupBattery()
    {
        // Detaches the handler first, then writes None to the descriptor, blocking at most 1 s;
        // errors are ignored because the device may already be gone.
        if (_batteryCharacteristic != null)
        {
            if (_batteryValueHandler != null)
            {
                _batteryCharacteristic.ValueChanged -= _batteryValueHandler;
            }

            try
            {
                _batteryCharacteristic
                    .WriteClientCharacteristicConfigurationDescriptorAsync(
                        GattClientCharacteristicConfigurationDescriptorValue.None)
                    .AsTask().Wait(1000);
            }
            catch { }
        }
        _batteryCharacteristic = null;
        _batteryValueHandler = null;

        _batteryService?.Dispose();
        _batteryService = null;
    }

    /// <summary>
    /// BLEリソースのクリーンアップ（データ状態のリセット付き）
    /// </summary>
    private void CleanupConnection()
    {
        // Cleared first so status changes raised while the device is torn down are ignored by the
        // disconnect handler.
        _isConnected = false;

        // バッテリー状態をクリア
        CleanupBattery();

        // HR特性の通知解除
        if (_hrCharacteristic != null)
        {
            if (_valueHandler != null)
            {
                _hrCharacteristic.ValueChanged -= _valueHandler;
            }

            // CCCD Notifyを解除
            try
            {
                // Blocks for at most 1 s; any failure is ignored so the remaining disposal always
                // runs.
                _hrCharacteristic
                    .WriteClientCharacteristicConfigurationDescriptorAsync(
                        GattClientCharacteristicConfigurationDescriptorValue.None)
                    .AsTask().Wait(1000);
            }
            catch { }
        }
        _hrCharacteristic = null;
        _valueHandler = null;

        _hrService?.Dispose();
        _hrService = null;

        if (_device != null)
        {
            if (_connectionHandler != null)
            {
                _device.ConnectionStatusChanged -= _connectionHandler;
            }
            // The connection handler is removed before disposal, so disposing the device raises no
            // Reconnecting notification.
            _device.Dispose();
        }
        _device = null;
        _connectionHandler = null;
    }

    public async ValueTask DisposeAsync()
    {
        // If DisconnectAsync already ran, only the cancellation source and semaphore are released
        // here.
        if (!IsDisposed)
        {
            await DisconnectAsync();
        }
        _cts.Dispose();
        _connectionLock.Dispose();
    }

    /// <summary>
    /// Heart Rate データをパース
    /// Byte0: flags (bit 0 = 0: HeartRate is UINT8, bit 0 = 1: HeartRate is UINT16)
    /// Byte1-2: heart rate value (little-endian)
    /// データ不足の場合は0を返す
    /// </summary>
    private static int ParseHeartRate(byte[] data)
    {
        // Examples: [0x00, 0x48] gives 72 (UINT8); [0x01, 0x48, 0x00] gives 72 from bytes 1–2
        // little-endian; [0x01, 0x48] gives 0. Only bit 0 of the flags byte is examined.
        if (data.Length < 2) return 0;
        bool isUInt16 = (data[0] & 0x01) != 0;

        if (isUInt16)
        {
            if (data.Length < 3) return 0;
            return BitConverter.ToUInt16(data, 1);
        }

        return data[1]; // UINT8
    }

    /// <summary>
    /// "XX:XX" 形式のアドレスを ulong に変換
    /// </summary>
    private static ulong ParseAddress(string address)
    {
        // "AA:BB:CC:DD:EE:FF" becomes "AABBCCDDEEFF", then bytes AA…FF reversed to FF…AA, padded
        // to 8 bytes and read little-endian as 0x0000AABBCCDDEEFF. An odd trailing digit is
        // dropped by the halving; more than 16 hex digits makes Array.Copy throw.
        string hex = address.Replace(":", "").Replace("-", "");
        var bytes = Enumerable.Range(0, hex.Length / 2)
            .Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16))
            .Reverse().ToArray();

        var fullBytes = new byte[8];
        Array.Copy(bytes, fullBytes, bytes.Length);
        return BitConverter.ToUInt64(fullBytes, 0);
    }
}
