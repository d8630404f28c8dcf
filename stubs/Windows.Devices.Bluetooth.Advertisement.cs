// Stand-in for Windows' Bluetooth API (advertisement watcher), for builds off Windows: while started, it delivers
// each simulated peripheral's advertisement that passes the service-UUID filter, once an interval.
using Windows.Foundation;

namespace Windows.Devices.Bluetooth.Advertisement;

public enum BluetoothLEScanningMode
{
    Active
}

public sealed class BluetoothLEAdvertisement
{
    public string LocalName { get; init; } = "";

    public IList<Guid> ServiceUuids { get; init; } = new List<Guid>();
}

public sealed class BluetoothLEAdvertisementFilter
{
    public BluetoothLEAdvertisement Advertisement { get; } = new();
}

public sealed class BluetoothLEAdvertisementReceivedEventArgs(ulong bluetoothAddress, BluetoothLEAdvertisement advertisement)
{
    public ulong BluetoothAddress => bluetoothAddress;
    public BluetoothLEAdvertisement Advertisement => advertisement;
}

public sealed class BluetoothLEAdvertisementWatcherStoppedEventArgs
{
    /// <summary>
    /// Error is always Success in this stub, whereas on Windows it can report a failure such as
    /// RadioNotAvailable.
    /// </summary>
    public BluetoothError Error => BluetoothError.Success;
}

public sealed class BluetoothLEAdvertisementWatcher
{
    private Timer? _timer;

    public BluetoothLEScanningMode ScanningMode { get; set; }

    public BluetoothLEAdvertisementFilter AdvertisementFilter { get; } = new();

    public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs>? Received;

    public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementWatcherStoppedEventArgs>? Stopped;

    public void Start()
    {
        _timer = new Timer(_ => Advertise(), null, 0, SimulatedStack.Current.AdvertisementIntervalMs);
    }

    public void Stop()
    {
        var timer = Interlocked.Exchange(ref _timer, null);
        if (timer == null) return;
        timer.Dispose();
        Stopped?.Invoke(this, new BluetoothLEAdvertisementWatcherStoppedEventArgs());
    }

    private void Advertise()
    {
        var filter = AdvertisementFilter.Advertisement.ServiceUuids;
        foreach (var peripheral in SimulatedStack.Current.Devices.Where(d => filter.All(d.ServiceUuids.Contains)))
        {
            var advertisement = new BluetoothLEAdvertisement
            {
                LocalName = peripheral.LocalName ?? "",
                ServiceUuids = peripheral.ServiceUuids
            };
            Received?.Invoke(this, new BluetoothLEAdvertisementReceivedEventArgs(peripheral.BluetoothAddress, advertisement));
        }
    }
}
