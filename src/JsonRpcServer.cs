/*
 * Reads newline-delimited JSON-RPC 2.0 messages from a TextReader and runs each line on its own
 * thread-pool task against a handler looked up by method name, writing one JSON line per result or
 * error. RegisterMethod wraps a typed handler in an untyped delegate that deserializes params
 * first. HandleRequestAsync turns parse, shape, lookup and handler failures into error codes.
 * Every response and notification passes through Write, whose lock keeps lines whole. Methods are
 * registered before RunAsync starts, because the dictionary is then read from many tasks without a
 * lock.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BleCli;

/// <summary>
/// 1 行 1 メッセージの JSON-RPC 2.0 サーバー
/// リクエストは並行に処理し、応答と通知は 1 行ずつ排他的に書き出す
/// </summary>
internal class JsonRpcServer
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly TextReader _input;
    private readonly TextWriter _output;
    private readonly object _writeLock = new();
    private readonly Dictionary<string, Func<JsonNode?, Task<object?>>> _methods = new();
    private readonly List<Task> _pending = new();

    public JsonRpcServer(TextReader input, TextWriter output)
    {
        _input = input;
        _output = output;
    }

    /// <summary>
    /// メソッドを登録する（params は TRequest に変換して渡す。変換できなければ InvalidParams）
    /// </summary>
    public void RegisterMethod<TRequest, TResponse>(string method, Func<TRequest, Task<TResponse>> handler)
    {
        _methods[method] = async parameters =>
        {
            TRequest? request;
            try
            {
                // A params value that cannot convert to TRequest, such as a string where an object
                // is expected, throws JsonException and is answered as InvalidParams.
                request = parameters.Deserialize<TRequest>(JsonOptions);
            }
            catch (JsonException ex)
            {
                throw new JsonRpcException(JsonRpcErrorCodes.InvalidParams, $"Invalid params: {ex.Message}");
            }
            return await handler(request!);
        };
    }

    /// <summary>
    /// 入力が閉じるまでリクエストを読み、それぞれを別タスクで処理する
    /// </summary>
    public async Task RunAsync()
    {
        string? line;
        while ((line = await _input.ReadLineAsync()) != null)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            var request = line;
            // Finished tasks are pruned so the list holds only requests still in flight; only this
            // reading loop and WhenAllAnsweredAsync touch it.
            _pending.RemoveAll(task => task.IsCompleted);
            // The lambda captures the per-iteration copy rather than line, which the next
            // ReadLineAsync overwrites, possibly before the task runs.
            _pending.Add(Task.Run(() => HandleRequestAsync(request)));
        }
    }

    /// <summary>
    /// 読み込み済みのリクエストがすべて応答を書き終えるまで待つ
    /// </summary>
    public Task WhenAllAnsweredAsync() => Task.WhenAll(_pending);

    public void SendNotification(string method, object @params)
    {
        Write(new { jsonrpc = "2.0", method, @params });
    }

    private async Task HandleRequestAsync(string line)
    {
        // id stays null until the message parses, so parse errors and non-object messages get an
        // error response whose id is null.
        JsonNode? id = null;
        try
        {
            JsonObject? message;
            try
            {
                // Valid JSON that is not an object, such as an array or 42, gives null here and
                // then fails below as InvalidRequest.
                message = JsonNode.Parse(line) as JsonObject;
            }
            catch (JsonException)
            {
                throw new JsonRpcException(JsonRpcErrorCodes.ParseError, "Parse error");
            }

            id = message?["id"];
            // method must be a JSON string; a number, an object or a missing member counts as
            // InvalidRequest.
            if (message?["method"] is not JsonValue methodValue || !methodValue.TryGetValue<string>(out var method))
                throw new JsonRpcException(JsonRpcErrorCodes.InvalidRequest, "Invalid Request");

            if (!_methods.TryGetValue(method, out var handler))
                throw new JsonRpcException(JsonRpcErrorCodes.MethodNotFound, $"Method not found: {method}");

            var result = await handler(message["params"]);
            Write(new { jsonrpc = "2.0", id, result });
        }
        catch (JsonRpcException ex)
        {
            WriteError(id, ex.Code, ex.Message);
        }
        catch (Exception ex)
        {
            // Any other exception from a handler becomes InternalError and carries its message.
            WriteError(id, JsonRpcErrorCodes.InternalError, ex.Message);
        }
    }

    private void WriteError(JsonNode? id, int code, string message)
    {
        Write(new { jsonrpc = "2.0", id, error = new { code, message } });
    }

    private void Write(object message)
    {
        var json = JsonSerializer.Serialize(message, JsonOptions);
        // Serialization runs outside the lock, so only the write and flush are serialized and
        // concurrent tasks never interleave partial lines.
        lock (_writeLock)
        {
            _output.WriteLine(json);
            _output.Flush();
        }
    }
}
