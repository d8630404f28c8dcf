using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BleCli.Tests;

/// <summary>
/// ble-cli started as a child process with a stand-in config of its own, driven by JSON-RPC lines on stdin/stdout.
/// </summary>
internal sealed class BleCliProcess : IDisposable
{
    /// <summary>
    /// Bounds every wait for a message and for the exit, so a silent or hung ble-cli fails the test
    /// instead of hanging it.
    /// </summary>
    private static readonly TimeSpan WaitLimit = TimeSpan.FromSeconds(20);

    private readonly Process _process;
    /// <summary>
    /// GetTempFileName creates the file at once, so Dispose deletes it even when no config is
    /// written.
    /// </summary>
    private readonly string _configPath = Path.GetTempFileName();
    private readonly List<JsonObject> _messages = new();
    private int _nextId;

    /// <param name="config">The BLE_STUB_CONFIG contents; null starts it without one.</param>
    public BleCliProcess(object? config)
    {
        var startInfo = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "ble-cli.dll"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false
        };
        if (config != null)
        {
            File.WriteAllText(_configPath, JsonSerializer.Serialize(config));
            startInfo.Environment["BLE_STUB_CONFIG"] = _configPath;
        }
        _process = Process.Start(startInfo)!;
        _process.OutputDataReceived += (_, e) =>
        {
            // Null Data marks the end of stdout.
            if (e.Data == null) return;
            lock (_messages)
            {
                // Every stdout line must be a JSON object. PulseAll wakes WaitFor callers so they
                // search the list again.
                _messages.Add(JsonNode.Parse(e.Data)!.AsObject());
                Monitor.PulseAll(_messages);
            }
        };
        _process.BeginOutputReadLine();
    }

    /// <summary>Sends a request and returns its id.</summary>
    public int Send(string method, object? parameters = null)
    {
        var id = ++_nextId;
        // A null parameters value is written as "params":null.
        SendLine(JsonSerializer.Serialize(new { jsonrpc = "2.0", id, method, @params = parameters }));
        return id;
    }

    public void SendLine(string line)
    {
        _process.StandardInput.WriteLine(line);
        _process.StandardInput.Flush();
    }

    /// <summary>Sends a request and waits for the response that carries its id.</summary>
    public JsonObject Call(string method, object? parameters = null) => Response(Send(method, parameters));

    /// <summary>
    /// The raw JSON text of the id is compared, so numeric id 3 matches but a string id "3" would
    /// not. A null method rules out notifications.
    /// </summary>
    public JsonObject Response(int id) => WaitFor(m => m["id"]?.ToJsonString() == id.ToString() && m["method"] == null);

    /// <summary>Waits for the count-th notification of that method whose params match, and returns its params.</summary>
    public JsonObject Notification(string method, Func<JsonObject, bool>? match = null, int count = 1) =>
        WaitFor(m => (string?)m["method"] == method && (match == null || match(m["params"]!.AsObject())), count)["params"]!.AsObject();

    /// <summary>The params of the notifications of that method sent so far, in order.</summary>
    public List<JsonObject> Notifications(string method)
    {
        lock (_messages)
        {
            return _messages.Where(m => (string?)m["method"] == method).Select(m => m["params"]!.AsObject()).ToList();
        }
    }

    /// <summary>The connectionStateChanged states sent so far for an address, in order.</summary>
    public List<string> States(string address) =>
        Notifications("connectionStateChanged").Where(p => (string?)p["address"] == address).Select(p => (string)p["state"]!).ToList();

    /// <summary>Waits for the count-th message that matches.</summary>
    public JsonObject WaitFor(Func<JsonObject, bool> match, int count = 1)
    {
        var deadline = DateTime.UtcNow + WaitLimit;
        lock (_messages)
        {
            while (true)
            {
                // With count 2, this returns the second match. A count below 1 acts as 1.
                var found = _messages.Where(match).Skip(count - 1).FirstOrDefault();
                if (found != null) return found;
                // The deadline is set once, so repeated wakeups never stretch the wait past
                // WaitLimit.
                var left = deadline - DateTime.UtcNow;
                // Wait gives up the lock while it sleeps and returns false on timeout. The error
                // then lists every message received.
                if (left <= TimeSpan.Zero || !Monitor.Wait(_messages, left))
                    throw new TimeoutException("no such message; got:\n" + string.Join("\n", _messages));
            }
        }
    }

    /// <summary>Closes stdin and waits for the program to exit.</summary>
    public void CloseInput()
    {
        _process.StandardInput.Close();
        Assert.True(_process.WaitForExit((int)WaitLimit.TotalMilliseconds), "ble-cli did not exit when stdin closed");
        // The timed WaitForExit may return before the redirected output is drained. The
        // parameterless call waits for it, so later reads see every line.
        _process.WaitForExit();
    }

    public void Dispose()
    {
        // Kill only a process that is still running.
        if (!_process.HasExited) _process.Kill();
        _process.Dispose();
        File.Delete(_configPath);
    }
}
