/*
 * Each test starts ble-cli against a simulated stack, sends requests the way a host would, and
 * checks the responses, the notifications and the sequence of connectionStateChanged states. The
 * sensors come from Config, and the three addresses are reused across the tests.
 */
using System.Text.Json.Nodes;

namespace BleCli.Tests;

/// <summary>
/// One test a job, driving the built program as its host does.
/// </summary>
public class JobTests
{
    private const string Strap = "AA:BB:CC:00:00:01";
    private const string Band = "AA:BB:CC:00:00:02";
    private const string Thermo = "AA:BB:CC:00:00:03";

    /// <summary>
    /// Turns each device into "address=name" and sorts the results, so the assertions do not depend
    /// on discovery order. An exact array comparison also fails if repeated advertisements produce
    /// duplicate entries.
    /// </summary>
    private static string[] Names(JsonObject response) =>
        response["result"]!["devices"]!.AsArray().Select(d => $"{d!["address"]}={d["name"]}").Order().ToArray();

    [Fact]
    public void Scan_ReportsDevicesLooksUpMissingNamesAndFiltersHeartRate()
    {
        using var cli = new BleCliProcess(Config.Stack(
            Config.HeartRateSensor(Strap, "HRM-Strap", "HRM-Strap", ["0048"]),
            Config.HeartRateSensor(Band, null, "Pulse-Band", ["0048"]),
            Config.Thermometer(Thermo)));

        // The band advertises no local name, yet the scan must report Pulse-Band, the name its
        // connection gives.
        var all = cli.Call("scan", new { duration = 600 });

        Assert.Equal([$"{Strap}=HRM-Strap", $"{Band}=Pulse-Band", $"{Thermo}=Thermo"], Names(all));
        Assert.Equal("Pulse-Band", (string?)cli.Notification("deviceFound", p => (string?)p["address"] == Band)["name"]);
        var log = cli.Notification("log", p => (string?)p["message"] == "scan completed, 3 devices found");
        Assert.Equal(("info", "scan"), ((string?)log["level"], (string?)log["category"]));

        // The thermometer lacks the heart-rate service, so only the two sensors remain.
        var heartRateOnly = cli.Call("scan", new { duration = 400, heartRateOnly = true });

        Assert.Equal([$"{Strap}=HRM-Strap", $"{Band}=Pulse-Band"], Names(heartRateOnly));
    }

    [Fact]
    public void StopScan_EndsRunningScanWithWhatItFound()
    {
        using var cli = new BleCliProcess(Config.Stack(Config.HeartRateSensor(Strap, "HRM-Strap", "HRM-Strap", ["0048"])));
        // A 60-second scan is still running after the first deviceFound notification. This lets
        // the second scan be refused and stopScan end the first one.
        var scan = cli.Send("scan", new { duration = 60000 });
        cli.Notification("deviceFound");

        Assert.Equal(1005, (int?)cli.Call("scan")["error"]!["code"]);
        Assert.Equal("{}", cli.Call("stopScan")["result"]!.ToJsonString());
        // The pending scan answers only after stopScan, listing what it found up to that point.
        Assert.Equal([$"{Strap}=HRM-Strap"], Names(cli.Response(scan)));
    }

    [Fact]
    public void Connect_SendsStatesHeartRatesAndBatteryLevel()
    {
        using var cli = new BleCliProcess(Config.Stack(
            Config.HeartRateSensor(Strap, "HRM-Strap", "HRM-Strap", ["0048", "012c01"], battery: "Read, Notify")));

        // The result carries only the address and the connection name.
        var result = cli.Call("connect", new { address = Strap })["result"]!;

        Assert.Equal($$"""{"address":"{{Strap}}","name":"HRM-Strap"}""", result.ToJsonString());
        Assert.Equal(["connecting", "connected"], cli.States(Strap));
        // "0048" has flags 0x00, so the rate is the single byte 0x48 = 72. "012c01" sets the
        // 16-bit flag, and the little-endian bytes 2c 01 give 300.
        cli.Notification("heartRate", p => (int?)p["heartRate"] == 72);
        cli.Notification("heartRate", p => (int?)p["heartRate"] == 300);
        // Notifications run while connected, so the level comes from the "50" notification (80),
        // not from the "55" read value.
        Assert.Equal(80, (int?)cli.Notification("batteryLevel")["batteryLevel"]);
    }

    [Fact]
    public void LinkLoss_ReconnectsAndResumesHeartRates()
    {
        using var cli = new BleCliProcess(Config.Stack(
            Config.HeartRateSensor(Strap, "HRM-Strap", "HRM-Strap", ["0048"], linkLossAfterMs: 1000)));
        cli.Call("connect", new { address = Strap });

        // The link drops once, 1000 ms after connecting, so a second "connected" state marks the
        // finished reconnect.
        cli.Notification("connectionStateChanged", p => (string?)p["state"] == "connected", count: 2);
        // The heart rates counted here let the wait below require a new notification sent after
        // the reconnect.
        var heartRates = cli.Notifications("heartRate").Count;

        Assert.Equal(["connecting", "connected", "reconnecting", "connected"], cli.States(Strap));
        cli.Notification("heartRate", count: heartRates + 1);
    }

    [Fact]
    public void Disconnect_EndsConnectionOnce()
    {
        using var cli = new BleCliProcess(Config.Stack(Config.HeartRateSensor(Strap, "HRM-Strap", "HRM-Strap", ["0048"])));
        cli.Call("connect", new { address = Strap });

        // A successful disconnect answers with an empty object.
        Assert.Equal("{}", cli.Call("disconnect", new { address = Strap })["result"]!.ToJsonString());
        Assert.Equal("disconnected", cli.States(Strap).Last());
        // Disconnecting an address that is no longer connected gives 1004.
        Assert.Equal(1004, (int?)cli.Call("disconnect", new { address = Strap })["error"]!["code"]);
    }

    [Fact]
    public void ReadBatteryLevel_ReadsLevelOrNullWithoutBattery()
    {
        using var cli = new BleCliProcess(Config.Stack(
            Config.HeartRateSensor(Strap, "HRM-Strap", "HRM-Strap", ["0048"], battery: "Read"),
            Config.HeartRateSensor(Band, "Pulse-Band", "Pulse-Band", ["0048"])));
        cli.Call("connect", new { address = Strap });
        cli.Call("connect", new { address = Band });

        Assert.Equal(85, (int?)cli.Call("readBatteryLevel", new { address = Strap })["result"]!["batteryLevel"]);
        // A connected sensor without the battery service answers with a null level instead of an
        // error.
        Assert.Equal("""{"batteryLevel":null}""", cli.Call("readBatteryLevel", new { address = Band })["result"]!.ToJsonString());
        // The thermometer was never configured or connected, and it gets the same 1004 as
        // disconnecting twice.
        Assert.Equal(1004, (int?)cli.Call("readBatteryLevel", new { address = Thermo })["error"]!["code"]);
    }

    [Fact]
    public void ClosingStdin_DisconnectsAndExits()
    {
        using var cli = new BleCliProcess(Config.Stack(Config.HeartRateSensor(Strap, "HRM-Strap", "HRM-Strap", ["0048"])));
        cli.Call("connect", new { address = Strap });

        // CloseInput fails the test if the process has not exited within 20 seconds. The
        // connection must still end with a disconnected state.
        cli.CloseInput();

        Assert.Equal("disconnected", cli.States(Strap).Last());
    }
}
