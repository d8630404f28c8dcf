// Stand-in for Windows' Bluetooth API: the simulated adapter and peripherals behind it, for builds off Windows.
// They are read once from the JSON file named by the environment variable BLE_STUB_CONFIG; without it there is no adapter.
using System.Text.Json;
using System.Text.Json.Serialization;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Radios;

namespace Windows.Devices.Bluetooth;

internal sealed class SimulatedStack
{
    public static readonly SimulatedStack Current = Load();

    public bool Adapter { get; set; }

    /// <summary>The radio's state; null: the adapter has no radio.</summary>
    public RadioState? Radio { get; set; }

    public int AdvertisementIntervalMs { get; set; } = 1000;

    public List<SimulatedPeripheral> Devices { get; set; } = new();

    private static SimulatedStack Load()
    {
        var path = Environment.GetEnvironmentVariable("BLE_STUB_CONFIG");
        if (string.IsNullOrEmpty(path)) return new SimulatedStack();

        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };
        return JsonSerializer.Deserialize<SimulatedStack>(File.ReadAllText(path), options) ?? new SimulatedStack();
    }
}

internal sealed class SimulatedPeripheral
{
    public string Address { get; set; } = "";

    /// <summary>The advertised local name; null: it advertises without one.</summary>
    public string? LocalName { get; set; }

    /// <summary>The name that a connection (BluetoothLEDevice.Name) reports.</summary>
    public string Name { get; set; } = "";

    public List<Guid> ServiceUuids { get; set; } = new();

    public List<SimulatedService> Services { get; set; } = new();

    /// <summary>The link drops this long after the first connection, once; null: never.</summary>
    public int? LinkLossAfterMs { get; set; }

    internal bool LinkLost;

    public ulong BluetoothAddress => Convert.ToUInt64(Address.Replace(":", ""), 16);
}

internal sealed class SimulatedService
{
    public Guid Uuid { get; set; }

    public List<SimulatedCharacteristic> Characteristics { get; set; } = new();
}

internal sealed class SimulatedCharacteristic
{
    public Guid Uuid { get; set; }

    /// <summary>Such as "Read, Notify".</summary>
    public GattCharacteristicProperties Properties { get; set; }

    /// <summary>The value a read gives, in hex.</summary>
    public string Value { get; set; } = "";

    /// <summary>The values sent one an interval, in turn, while notifications are on, in hex.</summary>
    public List<string> Notifications { get; set; } = new();

    public int IntervalMs { get; set; } = 1000;
}
