/*
 * Wires a stdio JSON-RPC server to BleService, registering its five operations under the
 * RequestMethods names. Order matters: RunAsync returns only when input ends, bleService is
 * disposed next, and only then does Main wait for requests still running, so their responses are
 * written before the process exits.
 */
namespace BleCli;

/// <summary>
/// エントリポイント：標準入出力で JSON-RPC を受け付け、標準入力が閉じたら BleService を破棄し、処理中のリクエストに応答してから終了する
/// </summary>
internal static class Program
{
    private static async Task Main()
    {
        var server = new JsonRpcServer(Console.In, Console.Out);
        var bleService = new BleService(server);

        server.RegisterMethod<ScanRequest, ScanResponse>(RequestMethods.Scan, bleService.ScanAsync);
        server.RegisterMethod<StopScanRequest, StopScanResponse>(RequestMethods.StopScan, bleService.StopScanAsync);
        server.RegisterMethod<ConnectRequest, ConnectResponse>(RequestMethods.Connect, bleService.ConnectAsync);
        server.RegisterMethod<DisconnectRequest, DisconnectResponse>(RequestMethods.Disconnect, bleService.DisconnectAsync);
        server.RegisterMethod<ReadBatteryLevelRequest, ReadBatteryLevelResponse>(
            RequestMethods.ReadBatteryLevel, bleService.ReadBatteryLevelAsync);

        await server.RunAsync();
        await bleService.DisposeAsync();
        await server.WhenAllAnsweredAsync();
    }
}
