// Stand-in for Windows' Bluetooth API (GATT), for builds off Windows: the services and characteristics
// of the simulated peripherals in SimulatedStack.cs.
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.GenericAttributeProfile;

public enum GattCommunicationStatus
{
    Success,
    ProtocolError
}

[Flags]
public enum GattCharacteristicProperties
{
    Read = 0x02,
    Notify = 0x10
}

public enum GattClientCharacteristicConfigurationDescriptorValue
{
    None,
    Notify
}

public sealed class GattDeviceServicesResult(GattCommunicationStatus status, IReadOnlyList<GattDeviceService> services)
{
    public GattCommunicationStatus Status => status;
    public IReadOnlyList<GattDeviceService> Services => services;
}

public sealed class GattCharacteristicsResult(GattCommunicationStatus status, IReadOnlyList<GattCharacteristic> characteristics)
{
    public GattCommunicationStatus Status => status;
    public IReadOnlyList<GattCharacteristic> Characteristics => characteristics;
}

public sealed class GattReadResult(GattCommunicationStatus status, IBuffer value)
{
    public GattCommunicationStatus Status => status;
    public IBuffer Value => value;
}

public sealed class GattValueChangedEventArgs(IBuffer characteristicValue)
{
    public IBuffer CharacteristicValue => characteristicValue;
}

public sealed class GattDeviceService : IDisposable
{
    private readonly BluetoothLEDevice _device;
    private readonly SimulatedService _service;

    internal GattDeviceService(BluetoothLEDevice device, SimulatedService service)
    {
        _device = device;
        _service = service;
    }

    public Guid Uuid => _service.Uuid;

    public IAsyncOperation<GattCharacteristicsResult> GetCharacteristicsForUuidAsync(Guid characteristicUuid, BluetoothCacheMode cacheMode)
    {
        var characteristics = _service.Characteristics.Where(c => c.Uuid == characteristicUuid)
            .Select(c => new GattCharacteristic(_device, c)).ToList();
        return new CompletedOperation<GattCharacteristicsResult>(
            new GattCharacteristicsResult(GattCommunicationStatus.Success, characteristics));
    }

    /// <summary>
    /// Does nothing in this stub, whereas on Windows disposing closes the service object.
    /// </summary>
    public void Dispose()
    {
    }
}

public sealed class GattCharacteristic
{
    private readonly BluetoothLEDevice _device;
    private readonly SimulatedCharacteristic _characteristic;
    private Timer? _notificationTimer;
    private int _nextNotification;

    internal GattCharacteristic(BluetoothLEDevice device, SimulatedCharacteristic characteristic)
    {
        _device = device;
        _characteristic = characteristic;
    }

    public GattCharacteristicProperties CharacteristicProperties => _characteristic.Properties;

    public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs>? ValueChanged;

    /// <summary>Notify starts sending the simulated values, None stops it; Notify without the Notify property fails.</summary>
    public IAsyncOperation<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(
        GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
    {
        var notify = clientCharacteristicConfigurationDescriptorValue == GattClientCharacteristicConfigurationDescriptorValue.Notify;
        if (notify && !CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify))
            return new CompletedOperation<GattCommunicationStatus>(GattCommunicationStatus.ProtocolError);

        Interlocked.Exchange(ref _notificationTimer, null)?.Dispose();
        if (notify && _characteristic.Notifications.Count > 0)
            _notificationTimer = new Timer(_ => Notify(), null, _characteristic.IntervalMs, _characteristic.IntervalMs);
        return new CompletedOperation<GattCommunicationStatus>(GattCommunicationStatus.Success);
    }

    private void Notify()
    {
        if (_device.ConnectionStatus != BluetoothConnectionStatus.Connected) return;
        var values = _characteristic.Notifications;
        var value = values[(Interlocked.Increment(ref _nextNotification) - 1) % values.Count];
        ValueChanged?.Invoke(this, new GattValueChangedEventArgs(new ByteBuffer(Convert.FromHexString(value))));
    }

    /// <summary>The simulated value; a characteristic without the Read property fails.</summary>
    public IAsyncOperation<GattReadResult> ReadValueAsync(BluetoothCacheMode cacheMode)
    {
        var result = CharacteristicProperties.HasFlag(GattCharacteristicProperties.Read)
            ? new GattReadResult(GattCommunicationStatus.Success, new ByteBuffer(Convert.FromHexString(_characteristic.Value)))
            : new GattReadResult(GattCommunicationStatus.ProtocolError, new ByteBuffer([]));
        return new CompletedOperation<GattReadResult>(result);
    }
}
