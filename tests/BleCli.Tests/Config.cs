/*
 * Builds the anonymous objects that BleCliProcess serializes into the simulated stack's JSON
 * config. SimulatedStack.Load reads them back with web defaults and a string enum converter, which
 * accept their camelCase property names and enum names. Stack wraps the peripherals that
 * HeartRateSensor and Thermometer describe.
 */
namespace BleCli.Tests;

/// <summary>
/// Builds BLE_STUB_CONFIG contents: an adapter with its radio on and the given peripherals.
/// </summary>
internal static class Config
{
    public const string HeartRateService = "0000180d-0000-1000-8000-00805f9b34fb";
    private const string HeartRateMeasurement = "00002a37-0000-1000-8000-00805f9b34fb";
    private const string BatteryService = "0000180f-0000-1000-8000-00805f9b34fb";
    private const string BatteryLevel = "00002a19-0000-1000-8000-00805f9b34fb";

    /// <summary>
    /// Sets advertisements every 100 ms instead of the default 1000, so that short scans see each
    /// device. The radio is the string "On" because the loader converts enums from their names.
    /// </summary>
    public static object Stack(params object[] devices) =>
        new { adapter = true, radio = "On", advertisementIntervalMs = 100, devices };

    /// <summary>A heart-rate sensor; battery: the battery level's properties, null for none.</summary>
    public static object HeartRateSensor(string address, string? localName, string name, string[] measurements,
        string heartRateProperties = "Notify", string? battery = null, int? linkLossAfterMs = null)
    {
        var services = new List<object>
        {
            new
            {
                uuid = HeartRateService,
                characteristics = new[] { new { uuid = HeartRateMeasurement, properties = heartRateProperties, notifications = measurements, intervalMs = 200 } }
            }
        };
        // The battery service is added only on request. Its read value "55" is 85 and its single
        // notification "50" is 80, which are the levels the tests expect.
        if (battery != null)
        {
            services.Add(new
            {
                uuid = BatteryService,
                characteristics = new[] { new { uuid = BatteryLevel, properties = battery, value = "55", notifications = new[] { "50" }, intervalMs = 200 } }
            });
        }
        // Every sensor advertises the heart-rate service, whatever its measurement's properties. A
        // null linkLossAfterMs keeps the link up.
        return new { address, localName, name, serviceUuids = new[] { HeartRateService }, services, linkLossAfterMs };
    }

    /// <summary>A peripheral without the heart-rate service.</summary>
    public static object Thermometer(string address) => new
    {
        address,
        localName = "Thermo",
        name = "Thermo",
        serviceUuids = new[] { "00001809-0000-1000-8000-00805f9b34fb" },
        services = new[] { new { uuid = "00001809-0000-1000-8000-00805f9b34fb", characteristics = Array.Empty<object>() } }
    };
}
