// Stand-in for Windows' Bluetooth API (Windows.Devices.Bluetooth), for builds off Windows:
// the adapter and devices of the simulation in SimulatedStack.cs.
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Radios;
using Windows.Foundation;

namespace Windows.Devices.Bluetooth;

public enum BluetoothError
{
    Success
}

public enum BluetoothCacheMode
{
    Uncached
}

public enum BluetoothConnectionStatus
{
    Disconnected,
    Connected
}

public sealed class BluetoothAdapter
{
    public static IAsyncOperation<BluetoothAdapter?> GetDefaultAsync() =>
        new CompletedOperation<BluetoothAdapter?>(SimulatedStack.Current.Adapter ? new BluetoothAdapter() : null);

    public IAsyncOperation<Radio?> GetRadioAsync() =>
        new CompletedOperation<Radio?>(SimulatedStack.Current.Radio is { } state ? new Radio(state) : null);
}

public sealed class BluetoothLEDevice : IDisposable
{
    private readonly SimulatedPeripheral _peripheral;
    private bool _disposed;

    private BluetoothLEDevice(SimulatedPeripheral peripheral)
    {
        _peripheral = peripheral;
    }

    public string Name => _peripheral.Name;

    public BluetoothConnectionStatus ConnectionStatus { get; private set; }

    public event TypedEventHandler<BluetoothLEDevice, object>? ConnectionStatusChanged;

    /// <summary>Null for an address that no simulated peripheral has.</summary>
    public static IAsyncOperation<BluetoothLEDevice?> FromBluetoothAddressAsync(ulong bluetoothAddress)
    {
        var peripheral = SimulatedStack.Current.Devices.FirstOrDefault(d => d.BluetoothAddress == bluetoothAddress);
        return new CompletedOperation<BluetoothLEDevice?>(peripheral == null ? null : new BluetoothLEDevice(peripheral));
    }

    /// <summary>
    /// cacheMode is ignored in this stub; on Windows, Uncached queries the device instead of the
    /// system cache.
    /// </summary>
    public IAsyncOperation<GattDeviceServicesResult> GetGattServicesForUuidAsync(Guid serviceUuid, BluetoothCacheMode cacheMode) =>
        GetServices(s => s.Uuid == serviceUuid);

    public IAsyncOperation<GattDeviceServicesResult> GetGattServicesAsync(BluetoothCacheMode cacheMode) =>
        GetServices(_ => true);

    /// <summary>A GATT request connects the link, as on Windows.</summary>
    private IAsyncOperation<GattDeviceServicesResult> GetServices(Func<SimulatedService, bool> match)
    {
        if (ConnectionStatus == BluetoothConnectionStatus.Disconnected && !_disposed)
        {
            SetStatus(BluetoothConnectionStatus.Connected);
            if (_peripheral.LinkLossAfterMs is { } after && !_peripheral.LinkLost)
            {
                _peripheral.LinkLost = true;
                _ = Task.Delay(after).ContinueWith(_ => SetStatus(BluetoothConnectionStatus.Disconnected));
            }
        }

        var services = _peripheral.Services.Where(match).Select(s => new GattDeviceService(this, s)).ToList();
        return new CompletedOperation<GattDeviceServicesResult>(
            new GattDeviceServicesResult(GattCommunicationStatus.Success, services));
    }

    private void SetStatus(BluetoothConnectionStatus status)
    {
        if (_disposed) return;
        ConnectionStatus = status;
        ConnectionStatusChanged?.Invoke(this, null!);
    }

    public void Dispose()
    {
        _disposed = true;
        ConnectionStatus = BluetoothConnectionStatus.Disconnected;
    }
}
