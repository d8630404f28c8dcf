/*
 * Starts ble-cli with configs that cannot satisfy a request and checks the error code in each
 * answer. The codes from -32700 to -32603 are the JSON-RPC standard ones; the others belong to
 * ble-cli.
 */
namespace BleCli.Tests;

/// <summary>
/// The error answers that the jobs rest on.
/// </summary>
public class ErrorPathTests
{
    /// <summary>
    /// A null adapter starts the process with no config at all, which gives 1010. An adapter with a
    /// null radio has no radio, which gives 1011. The radio states Off, Disabled and Unknown give
    /// 1012, 1013 and 1007.
    /// </summary>
    [Theory]
    [InlineData(null, null, 1010)]
    [InlineData(true, null, 1011)]
    [InlineData(true, "Off", 1012)]
    [InlineData(true, "Disabled", 1013)]
    [InlineData(true, "Unknown", 1007)]
    public void Scan_RefusesWithoutUsableAdapterOrRadio(bool? adapter, string? radio, int code)
    {
        using var cli = new BleCliProcess(adapter == null ? null : new { adapter, radio, devices = Array.Empty<object>() });

        Assert.Equal(code, (int?)cli.Call("scan", new { duration = 100 })["error"]!["code"]);
    }

    [Fact]
    public void Connect_RefusesWhatItCannotConnect()
    {
        const string strap = "AA:BB:CC:00:00:01";
        using var cli = new BleCliProcess(Config.Stack(
            Config.HeartRateSensor(strap, "HRM-Strap", "HRM-Strap", ["0048"]),
            Config.HeartRateSensor("AA:BB:CC:00:00:02", "Read-Only", "Read-Only", ["0048"], heartRateProperties: "Read"),
            Config.Thermometer("AA:BB:CC:00:00:03")));
        // The strap is connected first so that connecting it again can give 1003.
        cli.Call("connect", new { address = strap });
        // The thermometer request is sent without waiting, and its answer is fetched by id at the
        // end, so the next four requests go out while it may still be pending.
        var noHeartRate = cli.Send("connect", new { address = "AA:BB:CC:00:00:03" });

        Assert.Equal(-32602, (int?)cli.Call("connect", new { })["error"]!["code"]);
        Assert.Equal(1001, (int?)cli.Call("connect", new { address = "AA:BB:CC:00:00:09" })["error"]!["code"]);
        Assert.Equal(1003, (int?)cli.Call("connect", new { address = strap })["error"]!["code"]);
        // This sensor has a heart-rate measurement characteristic that is Read only, with no
        // Notify, and connecting to it must give 1006.
        Assert.Equal(1006, (int?)cli.Call("connect", new { address = "AA:BB:CC:00:00:02" })["error"]!["code"]);
        // The thermometer lacks the heart-rate service, so connecting gives 1002, and its last
        // reported state must be disconnected.
        Assert.Equal(1002, (int?)cli.Response(noHeartRate)["error"]!["code"]);
        Assert.Equal("disconnected", cli.States("AA:BB:CC:00:00:03").Last());
    }

    [Fact]
    public void Protocol_AnswersMalformedRequestsWithTheirIds()
    {
        using var cli = new BleCliProcess(Config.Stack());

        // Unparseable input is answered with an error that has no id. A request without a method
        // keeps its string id "a", which ToJsonString renders in quotes.
        cli.SendLine("not json");
        cli.SendLine("""{"jsonrpc":"2.0","id":"a","params":{}}""");
        var unknown = cli.Send("fly");
        var badParams = cli.Send("scan", new { duration = "long" });
        var badAddress = cli.Send("connect", new { address = "zz" });

        Assert.Equal(-32700, (int?)cli.WaitFor(m => m["error"] != null && m["id"] == null)["error"]!["code"]);
        Assert.Equal(-32600, (int?)cli.WaitFor(m => m["id"]?.ToJsonString() == "\"a\"")["error"]!["code"]);
        Assert.Equal(-32601, (int?)cli.Response(unknown)["error"]!["code"]);
        Assert.Equal(-32602, (int?)cli.Response(badParams)["error"]!["code"]);
        Assert.Equal(-32603, (int?)cli.Response(badAddress)["error"]!["code"]);
    }
}
