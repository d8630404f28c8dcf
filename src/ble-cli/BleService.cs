/*
 * Exposes Bluetooth LE scanning and per-device connections as JSON-RPC handlers, and reports
 * progress as log and device-found notifications through the shared server. ScanAsync checks the
 * adapter and radio, then claims the scan slot by setting _watcher under _scanLock. It waits out
 * the scan window, in two phases on the first scan, and CompleteScan tears down the watcher and
 * returns what OnAdvertisementReceived collected in the meantime. Connections live in a separate
 * map under _connectionsLock, and their work is delegated to DeviceConnection. DisposeAsync
 * cancels any scan and disposes every open connection.
 */
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Radios;

namespace BleCli;

internal class BleService : IAsyncDisposable
{
    private readonly JsonRpcServer _server;
    /// <summary>
    /// A non-null value means a scan is in progress. It is the flag that rejects a second
    /// ScanAsync, and the advertisement handler checks it to drop events that arrive after
    /// teardown.
    /// </summary>
    private BluetoothLEAdvertisementWatcher? _watcher;
    /// <summary>
    /// Lets StopScanAsync and DisposeAsync cut the scan's wait short. CompleteScan resets it to
    /// null, while ScanAsync's finally disposes it.
    /// </summary>
    private CancellationTokenSource? _scanCts;
    /// <summary>
    /// Set in ScanAsync's finally, so it is also set by a scan that failed after the radio checks
    /// passed. It is read and written outside any lock.
    /// </summary>
    private bool _hasCompletedFirstScan;

    /// <summary>
    /// Keyed by the exact address string from the request, not by the scan's formatted key.
    /// </summary>
    private readonly Dictionary<string, DeviceConnection> _connections = new();
    private readonly object _connectionsLock = new();

    /// <summary>
    /// Keyed by the raw 64-bit address and cleared at the start of each scan, so a response lists
    /// only devices heard in that scan.
    /// </summary>
    private readonly Dictionary<ulong, BleDevice> _discoveredDevices = new();
    /// <summary>
    /// Addresses whose name lookup has already run in the current scan. This caps lookups at one
    /// per address per scan.
    /// </summary>
    private readonly HashSet<ulong> _nameLookupAttempted = new();
    private readonly object _scanLock = new();

    /// <summary>
    /// Used only as the advertisement filter when heartRateOnly is requested.
    /// </summary>
    private static readonly Guid HeartRateServiceUuid =
        Guid.Parse("0000180d-0000-1000-8000-00805f9b34fb");

    public BleService(JsonRpcServer server)
    {
        _server = server;
    }

    /// <summary>
    /// Logging goes to the client as a notification rather than to a local sink.
    /// </summary>
    public void Log(string level, string category, string message)
    {
        _server.SendNotification(NotificationMethods.Log, new LogNotification
        {
            Level = level,
            Category = category,
            Message = message
        });
    }

    public async Task<ScanResponse> ScanAsync(ScanRequest request)
    {
        // Check adapter availability
        var adapter = await BluetoothAdapter.GetDefaultAsync();
        if (adapter == null)
        {
            Log("error", "scan", "no Bluetooth adapter found");
            throw new JsonRpcException(JsonRpcErrorCodes.BluetoothAdapterNotFound, "No Bluetooth adapter found on system");
        }

        Log("info", "scan", "Bluetooth adapter found");

        var radio = await adapter.GetRadioAsync();
        if (radio == null)
        {
            Log("error", "scan", "Bluetooth radio not accessible");
            throw new JsonRpcException(JsonRpcErrorCodes.BluetoothRadioNotFound, "Bluetooth adapter exists but radio is not accessible");
        }

        Log("info", "scan", $"Bluetooth radio state: {radio.State}");

        // Off and Disabled get their own error codes, and any other non-On state falls through to
        // the generic unavailable error.
        if (radio.State == RadioState.Off)
        {
            throw new JsonRpcException(JsonRpcErrorCodes.BluetoothOff, "Bluetooth is turned off");
        }
        if (radio.State == RadioState.Disabled)
        {
            throw new JsonRpcException(JsonRpcErrorCodes.BluetoothDisabled, "Bluetooth is disabled by system policy");
        }
        if (radio.State != RadioState.On)
        {
            throw new JsonRpcException(JsonRpcErrorCodes.BluetoothUnavailable, $"Bluetooth radio state: {radio.State}");
        }

        // Determine scan parameters
        int scanDuration = request?.Duration ?? 10000;
        // A null request or null fields fall back to a 10000 ms window with no service filter.
        bool heartRateOnly = request?.HeartRateOnly ?? false;
        bool isFirstScan = !_hasCompletedFirstScan;

        Log("info", "scan",
            $"starting scan: duration={scanDuration}ms, heartRateOnly={heartRateOnly}, firstScan={isFirstScan}");

        // Only start one scan at a time
        var scanStartTime = DateTime.UtcNow;
        CancellationTokenSource scanCts;
        BluetoothLEAdvertisementWatcher watcher;
        // The check and the claim happen in one lock, so two concurrent scans cannot both pass.
        // The loser throws ScanInProgress before the winner's results are cleared.
        lock (_scanLock)
        {
            if (_watcher != null)
            {
                throw JsonRpcException.ScanInProgress();
            }

            _discoveredDevices.Clear();
            _nameLookupAttempted.Clear();
            scanCts = new CancellationTokenSource();
            _scanCts = scanCts;
            watcher = CreateWatcher(heartRateOnly, scanStartTime);
            _watcher = watcher;
        }

        try
        {
            // If Start throws, the outer catch still runs CompleteScan, so the slot is released
            // for the next scan.
            watcher.Start();

            try
            {
                if (isFirstScan)
                {
                    // Two-phase scan: the scan window is split in half
                    int phase1Duration = scanDuration / 2;
                    // The remainder goes to phase 2, so the two phases always sum to scanDuration.
                    // For example, 10001 splits into 5000 and 5001.
                    int phase2Duration = scanDuration - phase1Duration;

                    Log("info", "scan",
                        $"two-phase mode: phase1={phase1Duration}ms, phase2={phase2Duration}ms");

                    Log("info", "scan", $"phase 1 watcher started ({phase1Duration}ms)");
                    await Task.Delay(phase1Duration, scanCts.Token);

                    int countAfterPhase1;
                    lock (_scanLock)
                    {
                        countAfterPhase1 = _discoveredDevices.Count;
                    }

                    Log("info", "scan", $"phase 1 elapsed: found {countAfterPhase1} device(s)");

                    // After an empty first phase, the watcher is replaced with a fresh one. The
                    // device map needs no clearing, since it is already empty.
                    if (countAfterPhase1 == 0)
                    {
                        // Phase 1 found nothing, restart watcher for phase 2
                        Log("info", "scan", "phase 1 found 0 devices, restarting watcher");

                        BluetoothLEAdvertisementWatcher restartedWatcher;
                        lock (_scanLock)
                        {
                            // The old watcher is stopped and unsubscribed first so it can no
                            // longer feed the handler once replaced.
                            if (_watcher != null)
                            {
                                _watcher.Stop();
                                _watcher.Received -= OnAdvertisementReceived;
                                _watcher = null;
                            }

                            restartedWatcher = CreateWatcher(heartRateOnly, scanStartTime);
                            _watcher = restartedWatcher;
                        }

                        // A short pause separates stopping the old watcher from starting the new
                        // one. It is cancellable, and _watcher already holds the unstarted
                        // replacement during it.
                        await Task.Delay(100, scanCts.Token);
                        restartedWatcher.Start();
                        Log("info", "scan", $"phase 2 watcher started ({phase2Duration}ms)");
                    }
                    else
                    {
                        Log("info", "scan",
                            $"phase 1 found devices, continuing with same watcher for phase 2 ({phase2Duration}ms)");
                    }

                    await Task.Delay(phase2Duration, scanCts.Token);
                    Log("info", "scan", "phase 2 elapsed, scan window complete");
                }
                else
                {
                    // Single-phase scan: warm context from previous scan
                    Log("info", "scan", $"single-phase mode (warm): watcher started ({scanDuration}ms)");
                    await Task.Delay(scanDuration, scanCts.Token);
                    Log("info", "scan", "scan window complete");
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is not an error. Control falls through to CompleteScan, and the
                // devices found so far are returned.
                Log("info", "scan", "scan stopped early");
            }

            var result = CompleteScan();
            Log("info", "scan", $"scan completed, {result.Devices.Count} devices found");
            return result;
        }
        catch
        {
            // Tears down the watcher on any other failure so later scans are not blocked, then
            // rethrows the original exception.
            CompleteScan();
            throw;
        }
        finally
        {
            scanCts.Dispose();
            // After this, every scan runs in single-phase mode.
            _hasCompletedFirstScan = true;
        }
    }

    private BluetoothLEAdvertisementWatcher CreateWatcher(bool heartRateOnly, DateTime scanStartTime)
    {
        // Active scanning asks devices for scan responses, which can carry names missing from the
        // advertisement itself.
        var watcher = new BluetoothLEAdvertisementWatcher
        {
            ScanningMode = BluetoothLEScanningMode.Active
        };

        if (heartRateOnly)
        {
            watcher.AdvertisementFilter.Advertisement.ServiceUuids.Add(HeartRateServiceUuid);
        }

        watcher.Received += OnAdvertisementReceived;
        // Only logs. Any exception inside is swallowed so nothing escapes the event callback.
        watcher.Stopped += (sender, args) =>
        {
            try
            {
                // Measured from the overall scan start, so a phase-2 watcher reports time
                // including phase 1.
                var elapsed = (int)(DateTime.UtcNow - scanStartTime).TotalMilliseconds;
                var level = args.Error == BluetoothError.Success ? "info" : "warn";
                Log(level, "scan", $"watcher stopped: error={args.Error}, elapsedMs={elapsed}");
            }
            catch
            {
            }
        };

        return watcher;
    }

    /// <summary>
    /// Only requests cancellation and returns at once. The pending ScanAsync call returns the
    /// results, and with no scan running this does nothing.
    /// </summary>
    public Task<StopScanResponse> StopScanAsync(StopScanRequest request)
    {
        lock (_scanLock)
        {
            _scanCts?.Cancel();
        }
        return Task.FromResult(new StopScanResponse());
    }

    /// <summary>
    /// The watcher state is checked before and after the awaited name lookup, because the scan can
    /// finish while the lookup is pending.
    /// </summary>
    private async void OnAdvertisementReceived(
        BluetoothLEAdvertisementWatcher sender,
        BluetoothLEAdvertisementReceivedEventArgs args)
    {
        var address = FormatAddress(args.BluetoothAddress);
        var name = args.Advertisement.LocalName;
        var bluetoothAddress = args.BluetoothAddress;

        lock (_scanLock)
        {
            if (_watcher == null)
                return;
        }

        var serviceUuids = args.Advertisement.ServiceUuids.Select(u => u.ToString()).ToList();

        Log("info", "scan",
            $"advertisement: address={address}, name={(name ?? "(none)")}, services=[{string.Join(", ", serviceUuids)}]");

        // If name is missing, try resolving it from the device once per address.
        if (string.IsNullOrEmpty(name))
        {
            bool shouldAttemptLookup;
            lock (_scanLock)
            {
                // HashSet.Add returns false for an address already tried, so repeats skip the
                // lookup.
                shouldAttemptLookup = _nameLookupAttempted.Add(bluetoothAddress);
            }
            if (shouldAttemptLookup)
            {
                Log("info", "scan", $"name lookup attempted for address={address}");
                try
                {
                    // Opens a device object only to read its name, and it is disposed right after.
                    var btDevice = await BluetoothLEDevice.FromBluetoothAddressAsync(bluetoothAddress);
                    if (btDevice != null)
                    {
                        name = btDevice.Name;
                        Log("info", "scan", $"name lookup result: address={address}, name={(name ?? "(none)")}");
                        btDevice.Dispose();
                    }
                    else
                    {
                        Log("info", "scan", $"name lookup returned null for address={address}");
                    }
                }
                catch (Exception ex)
                {
                    Log("warn", "scan", $"name lookup failed for address={address}: {ex.Message}");
                }
            }
        }

        lock (_scanLock)
        {
            if (_watcher == null)
                return;

            // A repeat advertisement changes nothing unless it supplies the first non-empty name.
            // In that case a second DeviceFound carries the name.
            if (_discoveredDevices.TryGetValue(bluetoothAddress, out var existing))
            {
                if (string.IsNullOrEmpty(existing.Name) && !string.IsNullOrEmpty(name))
                {
                    existing.Name = name;
                    // Writes the updated value back to the map under the same key.
                    _discoveredDevices[bluetoothAddress] = existing;

                    _server.SendNotification(NotificationMethods.DeviceFound, new DeviceFoundNotification
                    {
                        Address = address,
                        Name = name
                    });
                }
            }
            else
            {
                // Empty names are stored as null, so clients see one "no name" value.
                var device = new BleDevice
                {
                    Address = address,
                    Name = string.IsNullOrEmpty(name) ? null : name
                };
                _discoveredDevices[bluetoothAddress] = device;

                Log("info", "scan", $"device found: address={address}, name={(device.Name ?? "(none)")}");

                _server.SendNotification(NotificationMethods.DeviceFound, new DeviceFoundNotification
                {
                    Address = address,
                    Name = device.Name
                });
            }
        }
    }

    /// <summary>
    /// Safe to call when the watcher is already gone, as it is after DisposeAsync, and it still
    /// returns the collected devices. The list is a copy taken under the lock.
    /// </summary>
    private ScanResponse CompleteScan()
    {
        lock (_scanLock)
        {
            if (_watcher != null)
            {
                _watcher.Stop();
                _watcher.Received -= OnAdvertisementReceived;
                _watcher = null;
            }

            _scanCts = null;

            return new ScanResponse
            {
                Devices = _discoveredDevices.Values.ToList()
            };
        }
    }

    public async Task<ConnectResponse> ConnectAsync(ConnectRequest request)
    {
        if (request == null || string.IsNullOrEmpty(request.Address))
            throw new JsonRpcException(JsonRpcErrorCodes.InvalidParams, "Address is required");

        var address = request.Address;
        DeviceConnection? connection;

        // The slot is reserved before the slow connect, so a concurrent connect to the same
        // address fails with AlreadyConnected instead of racing.
        lock (_connectionsLock)
        {
            if (_connections.ContainsKey(address))
            {
                throw JsonRpcException.AlreadyConnected(address);
            }

            connection = new DeviceConnection(_server, address, this);
            _connections[address] = connection;
        }

        try
        {
            await connection.ConnectAsync();

            return new ConnectResponse
            {
                Address = address,
                Name = connection.DeviceName
            };
        }
        catch
        {
            // A failed connect frees the address again and disposes the partial connection before
            // rethrowing.
            lock (_connectionsLock)
            {
                _connections.Remove(address);
            }
            await connection.DisposeAsync();
            throw;
        }
    }

    public async Task<DisconnectResponse> DisconnectAsync(DisconnectRequest request)
    {
        if (request == null || string.IsNullOrEmpty(request.Address))
            throw new JsonRpcException(JsonRpcErrorCodes.InvalidParams, "Address is required");

        DeviceConnection? connection;
        var address = request.Address;

        lock (_connectionsLock)
        {
            if (!_connections.TryGetValue(address, out connection))
            {
                throw JsonRpcException.NotConnected(address);
            }

            // Removed under the lock before the asynchronous dispose, so other calls see
            // NotConnected immediately.
            _connections.Remove(address);
        }

        await connection.DisposeAsync();

        return new DisconnectResponse();
    }

    public async Task<ReadBatteryLevelResponse> ReadBatteryLevelAsync(ReadBatteryLevelRequest request)
    {
        if (request == null || string.IsNullOrEmpty(request.Address))
            throw new JsonRpcException(JsonRpcErrorCodes.InvalidParams, "Address is required");

        DeviceConnection? connection;
        lock (_connectionsLock)
        {
            if (!_connections.TryGetValue(request.Address, out connection))
            {
                throw JsonRpcException.NotConnected(request.Address);
            }
        }

        // The read runs outside the lock, so a slow device does not block other connection calls.
        var batteryLevel = await connection.ReadBatteryLevelAsync();

        return new ReadBatteryLevelResponse
        {
            BatteryLevel = batteryLevel
        };
    }

    public async ValueTask DisposeAsync()
    {
        List<DeviceConnection> connectionsToDispose;
        // Cancelling wakes any pending ScanAsync wait, and that scan's CompleteScan then finds the
        // watcher already cleared.
        lock (_scanLock)
        {
            _scanCts?.Cancel();
            if (_watcher != null)
            {
                _watcher.Stop();
                _watcher.Received -= OnAdvertisementReceived;
                _watcher = null;
            }
        }

        lock (_connectionsLock)
        {
            // The map is copied and cleared under the lock, and disposal happens afterwards
            // without holding it.
            connectionsToDispose = _connections.Values.ToList();
            _connections.Clear();
        }

        foreach (var connection in connectionsToDispose)
        {
            try
            {
                // Errors are ignored so one failing connection does not stop the rest from being
                // disposed.
                await connection.DisposeAsync();
            }
            catch
            {
            }
        }
    }

    private static string FormatAddress(ulong address)
    {
        // BitConverter uses the machine's byte order, which is little-endian on Windows. The low
        // six bytes are reversed to put the most significant first, so 0x0000AABBCCDDEEFF becomes
        // "AA:BB:CC:DD:EE:FF".
        return BitConverter.ToString(BitConverter.GetBytes(address).Take(6).Reverse().ToArray())
            .Replace("-", ":");
    }
}
