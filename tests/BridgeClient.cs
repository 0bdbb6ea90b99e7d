using System.IO.Pipes;
using System.Text;
using System.Text.Json;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Starts the bridge as Program does (a Coordinator on a pipe of its own, initialized) and drives it
/// as the desktop app does: one pipe message per JSON message, each ended by the delimiter.
/// </summary>
public sealed class BridgeClient : IAsyncDisposable
{
    private const string Delimiter = "<||EOM||>";
    private static int nextPipe;

    private readonly NamedPipeClientStream pipe;
    private readonly List<JsonElement> received = new();
    private readonly SemaphoreSlim arrived = new(0);
    private readonly Task receiving;

    public Coordinator Coordinator { get; }

    private BridgeClient(Coordinator coordinator, NamedPipeClientStream pipe)
    {
        Coordinator = coordinator;
        this.pipe = pipe;
        receiving = Task.Run(ReceiveAsync);
    }

    /// <summary>
    /// The four shortcut lists that BridgeConfig requires, all empty.
    /// </summary>
    public static readonly object EmptyConfig = new
    {
        shortcuts = Array.Empty<string>(),
        lockShortcuts = Array.Empty<string>(),
        cancelShortcuts = Array.Empty<string>(),
        pasteLastShortcuts = Array.Empty<string>()
    };

    public static async Task<BridgeClient> StartAsync(bool bootstrap = true, object? config = null)
    {
        // Process id plus a counter gives each client a pipe name no other run or test is using.
        var pipeName = $"bridge-test-{Environment.ProcessId}-{Interlocked.Increment(ref nextPipe)}";
        // The variable is process-wide, so it is set before the Coordinator is built; test
        // parallelization is turned off for this reason.
        Environment.SetEnvironmentVariable("AQUA_BRIDGE_PIPE_NAME", pipeName);
        var coordinator = new Coordinator();
        await coordinator.Initialize();
        var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(10_000);
        // Message mode can only be set once connected; the read loop relies on IsMessageComplete.
        pipe.ReadMode = PipeTransmissionMode.Message;
        var client = new BridgeClient(coordinator, pipe);
        if (bootstrap)
        {
            await client.SendAsync(new { type = "bootstrap", payload = new { sessionId = "test", config = config ?? EmptyConfig } });
            await client.ReceiveAsync("bootstrap_ack");
        }
        return client;
    }

    public Task SendAsync(object message) => SendRawAsync(JsonSerializer.Serialize(message) + Delimiter);

    public async Task SendRawAsync(string text)
    {
        await pipe.WriteAsync(Encoding.UTF8.GetBytes(text));
        await pipe.FlushAsync();
    }

    /// <summary>
    /// The first message of that type not yet taken, waiting for it up to the timeout.
    /// </summary>
    public async Task<JsonElement> ReceiveAsync(string type, int timeoutMs = 10_000)
        => await TryReceiveAsync(type, timeoutMs)
            ?? throw new TimeoutException($"No {type} within {timeoutMs} ms; got: {string.Join(", ", Types())}");

    public async Task<JsonElement?> TryReceiveAsync(string type, int timeoutMs)
    {
        var deadline = Environment.TickCount64 + timeoutMs;
        while (true)
        {
            lock (received)
            {
                // Takes the first message of the requested type only; messages of other types stay
                // queued for later calls.
                var index = received.FindIndex(message => message.GetProperty("type").GetString() == type);
                if (index >= 0)
                {
                    var message = received[index];
                    received.RemoveAt(index);
                    return message;
                }
            }
            var left = deadline - Environment.TickCount64;
            // Each arrival releases the semaphore once, and a wake may be for a message of another
            // type, so the loop searches again until the deadline runs out.
            if (left <= 0 || !await arrived.WaitAsync(TimeSpan.FromMilliseconds(left)))
                return null;
        }
    }

    public string[] Types()
    {
        lock (received) return received.Select(message => message.GetProperty("type").GetString()!).ToArray();
    }

    private async Task ReceiveAsync()
    {
        var buffer = new byte[4096];
        using var message = new MemoryStream();
        var pending = "";
        int count;
        while ((count = await pipe.ReadAsync(buffer)) > 0)
        {
            message.Write(buffer, 0, count);
            // A pipe message longer than the buffer comes in several reads; text is decoded only
            // once the message is whole.
            if (!pipe.IsMessageComplete) continue;
            // Text after the last delimiter is carried into the next message; when a message ends
            // in the delimiter, that last part is empty.
            var parts = (pending + Encoding.UTF8.GetString(message.ToArray())).Split(Delimiter);
            message.SetLength(0);
            foreach (var part in parts[..^1])
            {
                lock (received) received.Add(JsonDocument.Parse(part).RootElement.Clone());
                arrived.Release();
            }
            pending = parts[^1];
        }
    }

    /// <summary>
    /// Closes the client's end, which is what the bridge sees when the app goes away.
    /// </summary>
    public async Task DisconnectAsync()
    {
        await pipe.DisposeAsync();
        // The read loop ends with an exception when the pipe closes under it, which is expected
        // here.
        try { await receiving; } catch (Exception) { }
    }

    public async ValueTask DisposeAsync()
    {
        // The pipe is closed before the Coordinator is disposed, as when the app goes away.
        await DisconnectAsync();
        await Coordinator.DisposeAsync();
    }
}
