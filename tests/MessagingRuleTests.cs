using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using NLog;
using NLog.Targets;
using ZenviTro;

/// <summary>
/// The rules the messaging jobs rest on: the push-to-talk slot's generations, the pipe's framing,
/// the outbound queue, the broker's handling of bad input and the enums' wire names.
/// </summary>
public class MessagingRuleTests
{
    /// <summary>
    /// Separates messages on the pipe in both directions.
    /// </summary>
    private const string Delimiter = "<||EOM||>";
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Returns when the condition holds or after ten seconds, without failing; the caller's
    /// assertions report a timeout.
    /// </summary>
    private static async Task WaitUntilAsync(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow + Patience;
        while (!condition() && DateTime.UtcNow < deadline)
        {
            await Task.Delay(20);
        }
    }

    /// <summary>
    /// A gate with every sent message, state change and delivery token written down in order.
    /// </summary>
    private sealed class GateRecord
    {
        public readonly List<string> Sent = new();
        public readonly List<string> Changes = new();
        public readonly List<CancellationToken> Deliveries = new();
        public readonly PttSessionGate Gate;

        public GateRecord()
        {
            // Each transition is recorded as its from and to states, in order.
            Gate = new PttSessionGate((from, to) => Changes.Add($"{from}>{to}"));
        }

        public Action Send(string message) => () => { lock (Sent) Sent.Add(message); };

        /// <summary>
        /// Records the delivery's cancellation token and returns the given task, or a finished one,
        /// as the delivery's run.
        /// </summary>
        public Func<long, CancellationToken, Task> Deliver(Task delivery = null) => (_, token) =>
        {
            Deliveries.Add(token);
            return delivery ?? Task.CompletedTask;
        };
    }

    [Fact]
    public void GateTransitionsSendTheirMessageAndEachEndedSessionTakesANewGeneration()
    {
        var record = new GateRecord();
        var gate = record.Gate;
        var timeout = TimeSpan.FromSeconds(1);

        // Generations here go 1 at the start, 2 once the stop ends it, then 4 for the idle lock
        // and 6 for the last start, with the cancels in between.
        Assert.Equal(1, gate.Start(record.Send("start"), record.Deliver()));
        Assert.True(gate.Stop(timeout, record.Send("stop")));
        Assert.Equal((2, PTTState.Finalizing), (gate.Generation, gate.State));
        // Only a running session stops; a cancel applies in any state.
        Assert.False(gate.Stop(timeout, record.Send("second stop")));
        Assert.True(gate.Cancel(record.Send("cancel")));
        // Locking an idle slot starts a session; locking a running one keeps its generation and
        // delivery.
        Assert.Equal(4, gate.Lock(record.Send("lock"), record.Deliver()));
        Assert.True(gate.Cancel(record.Send("cancel")));
        Assert.Equal(6, gate.Start(record.Send("start"), record.Deliver()));
        // Locking a running session starts no new delivery, so only the two starts and the idle
        // lock deliver: three in all.
        Assert.Equal(6, gate.Lock(record.Send("lock"), record.Deliver()));
        Assert.True(gate.IsCurrentActive(6));

        Assert.Equal(["start", "stop", "cancel", "lock", "cancel", "start", "lock"], record.Sent);
        Assert.Equal(3, record.Deliveries.Count);
        Assert.Equal(
            ["Inactive>Active", "Active>Finalizing", "Finalizing>Inactive", "Inactive>Locked",
             "Locked>Inactive", "Inactive>Active", "Active>Locked"],
            record.Changes);
    }

    [Fact]
    public void GateIgnoresAStopOrCancelForAnEarlierGeneration()
    {
        var record = new GateRecord();
        var gate = record.Gate;
        var generation = gate.Start(record.Send("start"), record.Deliver());

        // A stop or cancel naming an older generation changes nothing and sends nothing.
        Assert.False(gate.Stop(TimeSpan.FromSeconds(1), record.Send("stale stop"), generation - 1));
        Assert.False(gate.Cancel(record.Send("stale cancel"), generation - 1));
        Assert.Equal(PTTState.Active, gate.State);
        Assert.True(gate.Stop(TimeSpan.FromSeconds(1), record.Send("stop"), generation));
        Assert.Equal(["start", "stop"], record.Sent);
    }

    [Fact]
    public void GateRefusesContextForAGenerationThatHasEnded()
    {
        var record = new GateRecord();
        var gate = record.Gate;
        var first = gate.Start(record.Send("start"), record.Deliver());
        // A start while active is not refused: it ends the running session and takes a new
        // generation.
        var second = gate.Start(record.Send("restart"), record.Deliver());

        // The restart ended the first session and cancelled its delivery.
        Assert.True(record.Deliveries[0].IsCancellationRequested);
        Assert.False(gate.TrySendContext(first, record.Send("late context")));
        Assert.True(gate.TrySendContext(second, record.Send("context")));
        gate.Stop(TimeSpan.FromSeconds(1), record.Send("stop"));
        // Context is accepted only while its generation is the current active one, and the stop
        // ended it.
        Assert.False(gate.TrySendContext(second, record.Send("context after stop")));
        Assert.Equal(["start", "restart", "context", "stop"], record.Sent);
    }

    [Fact]
    public void SyncStateBackToInactiveEndsTheGenerationButARepeatKeepsIt()
    {
        var record = new GateRecord();
        var gate = record.Gate;
        var generation = gate.Start(record.Send("start"), record.Deliver());

        // Syncing to the state already held keeps the generation and records no change.
        gate.SyncState(PTTState.Active);
        Assert.True(gate.TrySendContext(generation, record.Send("context")));
        gate.SyncState(PTTState.Inactive);
        Assert.False(gate.TrySendContext(generation, record.Send("late context")));
        Assert.True(record.Deliveries[0].IsCancellationRequested);
        Assert.Equal(["Inactive>Active", "Active>Inactive"], record.Changes);
    }

    [Fact]
    public void StopWaitsForTheBaseContextBeforeItsOwnMessage()
    {
        var record = new GateRecord();
        var gate = record.Gate;
        // This delivery sends its context 200 ms after the start, well inside the stop's
        // ten-second wait.
        gate.Start(record.Send("start"), (generation, _) => Task.Run(async () =>
        {
            await Task.Delay(200);
            gate.TrySendContext(generation, record.Send("base context"));
        }));

        // The stop waits for the delivery to finish before it sends, so the context goes first.
        Assert.True(gate.Stop(TimeSpan.FromSeconds(10), record.Send("stop")));
        Assert.Equal(["start", "base context", "stop"], record.Sent);
    }

    [Fact]
    public void StopCancelsAnOverrunningDeliveryAndLetsItFlushFirst()
    {
        var record = new GateRecord();
        var gate = record.Gate;
        // This delivery never finishes on its own; only the stop's cancellation ends it.
        gate.Start(record.Send("start"), (generation, token) =>
        {
            var flushed = new TaskCompletionSource();
            // A delivery that answers its cancellation with what it has.
            token.Register(() =>
            {
                gate.TrySendContext(generation, record.Send("flushed context"));
                flushed.TrySetResult();
            });
            return flushed.Task;
        });

        // After 100 ms the stop cancels the delivery. The context flushed in answer is still
        // accepted because the generation has not ended yet, and the stop still succeeds.
        Assert.True(gate.Stop(TimeSpan.FromMilliseconds(100), record.Send("stop")));
        Assert.Equal(["start", "flushed context", "stop"], record.Sent);
        Assert.Equal(PTTState.Finalizing, gate.State);
    }

    [Fact]
    public async Task CancelIsNotHeldBehindAStopWaitingOnDelivery()
    {
        var record = new GateRecord();
        var gate = record.Gate;
        // The delivery never completes, so the stop would wait its whole timeout unless something
        // ends the generation.
        gate.Start(record.Send("start"), record.Deliver(new TaskCompletionSource().Task));

        // Run on another thread because Stop blocks; the 200 ms delay lets it reach its wait
        // before the cancel.
        var stopping = Task.Run(() => gate.Stop(TimeSpan.FromSeconds(30), record.Send("stop")));
        await Task.Delay(200);
        Assert.True(gate.Cancel(record.Send("cancel")));

        // The cancel ended the generation the stop waited on, so the stop gives up at once.
        Assert.False(await stopping.WaitAsync(Patience));
        Assert.Equal(["start", "cancel"], record.Sent);
        Assert.Equal(PTTState.Inactive, gate.State);
    }

    private static async Task<NamedPipeClientStream> ConnectAsync(string pipeName)
    {
        var client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await client.ConnectAsync(10_000);
        // In message read mode one read returns a whole pipe message, which the single read in the
        // publish test expects.
        client.ReadMode = PipeTransmissionMode.Message;
        return client;
    }

    /// <summary>
    /// Writes each string as one pipe message to a transport of its own and returns what its
    /// handler was given.
    /// </summary>
    private static async Task<List<string>> TransportReceivesAsync(string[] writes, int expectedCount)
    {
        // A name unique to this process and call keeps parallel tests and repeated runs off each
        // other's pipes.
        var pipeName = $"rule-test-{Environment.ProcessId}-{Guid.NewGuid():N}";
        // Unbounded, so the transport's handler never waits on the test.
        var received = Channel.CreateUnbounded<string>();
        await using var transport = new NamedPipeTransport(pipeName);
        transport.Subscribe((text, _) => received.Writer.WriteAsync(text).AsTask());
        await transport.Initialize();
        await using var client = await ConnectAsync(pipeName);
        foreach (var write in writes)
        {
            // Each write is flushed on its own so it arrives as a separate pipe message.
            await client.WriteAsync(Encoding.UTF8.GetBytes(write));
            await client.FlushAsync();
        }

        var messages = new List<string>();
        while (messages.Count < expectedCount)
        {
            messages.Add(await received.Reader.ReadAsync().AsTask().WaitAsync(Patience));
        }
        return messages;
    }

    [Theory]
    [InlineData(new[] { "a<||EOM||>b<||EOM||>c", "d<||EOM||>" }, new[] { "a", "b", "cd" })]
    [InlineData(new[] { "a<||EO", "M||>b<||EOM||>" }, new[] { "a", "b" })]
    public async Task TextAfterTheLastDelimiterIsCarriedIntoTheNextPipeMessage(string[] writes, string[] expected)
    {
        Assert.Equal(expected, await TransportReceivesAsync(writes, expected.Length));
    }

    [Fact]
    public async Task APipeMessageLongerThanOneReadIsDecodedWhole()
    {
        // 6000 bytes of three-byte characters: the first 4096-byte read ends inside one.
        var text = new string('€', 2000);

        // 4096 = 1365 × 3 + 1, so the 1366th character is split between the first and second
        // reads.
        Assert.Equal([text], await TransportReceivesAsync([text + Delimiter], 1));
    }

    [Fact]
    public async Task PublishTaggedWithAnEarlierConnectionIsRefused()
    {
        var pipeName = $"rule-test-{Environment.ProcessId}-{Guid.NewGuid():N}";
        var generations = Channel.CreateUnbounded<long>();
        var disconnects = 0;
        var transport = new NamedPipeTransport(pipeName);
        // The transport hands over each message's connection generation along with its text.
        transport.Subscribe((_, generation) => generations.Writer.WriteAsync(generation).AsTask());
        transport.SetDisconnectHandler(() => Interlocked.Increment(ref disconnects));
        await transport.Initialize();

        long first;
        await using (var client = await ConnectAsync(pipeName))
        {
            await client.WriteAsync(Encoding.UTF8.GetBytes("one" + Delimiter));
            // The first connection's generation, kept so a publish can name it after that client
            // has gone.
            first = await generations.Reader.ReadAsync().AsTask().WaitAsync(Patience);
        }
        // Wine refuses a client while the old instance is closing, so the next one waits for it.
        await WaitUntilAsync(() => disconnects > 0);
        await using var second = await ConnectAsync(pipeName);
        await second.WriteAsync(Encoding.UTF8.GetBytes("two" + Delimiter));
        var current = await generations.Reader.ReadAsync().AsTask().WaitAsync(Patience);

        // A publish tagged with a closed connection is refused even though another client is
        // connected now.
        Assert.Equal(MessagePublishResult.Disconnected, transport.TryPublish("stale", first));
        Assert.Equal(MessagePublishResult.Success, transport.TryPublish("fresh", current));
        var buffer = new byte[256];
        // What arrives is the published text framed with the delimiter.
        var count = await second.ReadAsync(buffer).AsTask().WaitAsync(Patience);
        Assert.Equal("fresh" + Delimiter, Encoding.UTF8.GetString(buffer, 0, count));

        await transport.DisposeAsync();
        // After disposal, even a publish that names no generation is refused, as Disposed.
        Assert.Equal(MessagePublishResult.Disposed, transport.TryPublish("late"));
        // The first client's leaving was reported; the shutdown is not a client leaving.
        Assert.Equal(1, disconnects);
    }

    [Theory]
    [InlineData(1, 64)]
    [InlineData(1024 * 1024, 8)]
    public async Task WriterQueuesUpTo64MessagesOr8MiBBehindTheOneBeingWritten(int size, int accepted)
    {
        var written = new List<byte>();
        var writing = new TaskCompletionSource();
        var release = new TaskCompletionSource();
        // The write callback holds the first message until release, so everything after it queues.
        // The limits are 64 messages and 8 MiB.
        await using var writer = new OutboundMessageWriter(
            async (buffer, token) =>
            {
                writing.TrySetResult();
                await release.Task.WaitAsync(token);
                lock (written) written.Add(buffer.Span[0]);
            },
            _ => ValueTask.CompletedTask, 64, 8 * 1024 * 1024, _ => { });
        // Each message is filled with its tag, so the first byte of every write shows the order.
        byte[] Tagged(int tag) => Enumerable.Repeat((byte)tag, size).ToArray();

        Assert.Equal(MessagePublishResult.Success, writer.TryEnqueue(Tagged(0)));
        // Once the first message is being written, it no longer counts against the queue's limits.
        await writing.Task;
        // 64 one-byte messages reach the count limit; eight 1 MiB messages reach the 8 MiB byte
        // limit first.
        for (var tag = 1; tag <= accepted; tag++)
        {
            Assert.Equal(MessagePublishResult.Success, writer.TryEnqueue(Tagged(tag)));
        }
        // The refused message is never written: the written tags below stop at the accepted count.
        Assert.Equal(MessagePublishResult.Backpressured, writer.TryEnqueue(Tagged(255)));

        release.SetResult();
        await WaitUntilAsync(() => written.Count > accepted);
        // Written in the order queued; once drained, the queue takes messages again.
        Assert.Equal(Enumerable.Range(0, accepted + 1).Select(tag => (byte)tag), written);
        Assert.Equal(MessagePublishResult.Success, writer.TryEnqueue(Tagged(0)));
    }

    [Fact]
    public async Task AbortDropsTheQueueAndRefusesLaterMessagesWithoutReportingAFailure()
    {
        var written = 0;
        var failures = 0;
        var writing = new TaskCompletionSource();
        var writer = new OutboundMessageWriter(
            async (_, token) =>
            {
                Interlocked.Increment(ref written);
                writing.TrySetResult();
                await Task.Delay(Timeout.Infinite, token);
            },
            _ => ValueTask.CompletedTask, 64, 1024, _ => Interlocked.Increment(ref failures));

        writer.TryEnqueue([1]);
        await writing.Task;
        writer.TryEnqueue([2]);
        // Abort drops the queued [2] and cancels the write of [1], and that cancellation is not
        // reported as a failure.
        writer.Abort();

        Assert.Equal(MessagePublishResult.Disconnected, writer.TryEnqueue([3]));
        await writer.DisposeAsync().AsTask().WaitAsync(Patience);
        Assert.Equal((1, 0), (written, failures));
    }

    [Fact]
    public async Task AFailedWriteIsReportedOnceAndLaterMessagesAreRefused()
    {
        var failures = new List<Exception>();
        var writer = new OutboundMessageWriter(
            (_, _) => throw new IOException("pipe broken"),
            _ => ValueTask.CompletedTask, 64, 1024, error => { lock (failures) failures.Add(error); });

        // Three queued messages meet the same broken write, yet the failure handler runs only
        // once.
        writer.TryEnqueue([1]);
        writer.TryEnqueue([2]);
        writer.TryEnqueue([3]);
        // Enqueues made before the failure is noticed may still succeed; polling stops at the
        // first refusal.
        await WaitUntilAsync(() => writer.TryEnqueue([4]) == MessagePublishResult.Disconnected);

        await writer.DisposeAsync();
        Assert.IsType<IOException>(Assert.Single(failures));
        Assert.Equal(MessagePublishResult.Disconnected, writer.TryEnqueue([5]));
    }

    /// <summary>
    /// Hands the broker raw text as a transport would, and answers its sends with a set result.
    /// </summary>
    private sealed class ScriptedTransport(MessagePublishResult result = MessagePublishResult.Success) : IMessageTransport
    {
        public Func<string, long, Task> Handler;
        public Task Initialize() => Task.CompletedTask;
        public void Subscribe(Func<string, long, Task> handler) => Handler = handler;
        public void SetDisconnectHandler(Action handler) { }
        /// <summary>
        /// Every publish gets the same result, whatever the message or generation.
        /// </summary>
        public MessagePublishResult TryPublish(string message, long? expectedConnectionGeneration = null) => result;
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    /// <summary>
    /// Cut-off JSON, a JSON null, an unknown type and a message with no type.
    /// </summary>
    [Theory]
    [InlineData("{\"type\":")]
    [InlineData("null")]
    [InlineData("{\"type\":\"no_such_type\"}")]
    [InlineData("{\"id\":\"r1\"}")]
    public async Task BadInputIsLoggedNotHandedOnAndLaterMessagesStillArrive(string bad)
    {
        var transport = new ScriptedTransport();
        await using var broker = new MessageBroker(transport);
        var handled = new List<Message>();
        broker.SetMessageHandler((message, _) => { handled.Add(message); return Task.CompletedTask; });
        await broker.Initialize();
        // The shared logger's configuration must exist before a target joins it.
        _ = SelsaTix.Shared;
        // The layout is the bare message, so the check below can look for the bad text in it.
        var errors = new MemoryTarget("rule-test-errors") { Layout = "${message}" };
        LogManager.Configuration.AddRuleForOneLevel(LogLevel.Error, errors);
        LogManager.ReconfigExistingLoggers();
        try
        {
            // Called with connection generation 1, as the transport would for a received message.
            await transport.Handler(bad, 1);
            await transport.Handler("{\"type\":\"heartbeat\",\"id\":\"r2\"}", 1);
        }
        finally
        {
            // Removed in finally so later tests do not log into this target.
            LogManager.Configuration.RemoveTarget(errors.Name);
            LogManager.ReconfigExistingLoggers();
        }

        Assert.Equal("r2", Assert.Single(handled).Id);
        // The error entry quotes the raw text that failed.
        Assert.Contains(errors.Logs, line => line.Contains(bad));
    }

    /// <summary>
    /// A disconnect is passed over silently; a full queue or a disposed transport raises
    /// BrokerException.
    /// </summary>
    [Theory]
    [InlineData(MessagePublishResult.Backpressured, true)]
    [InlineData(MessagePublishResult.Disposed, true)]
    [InlineData(MessagePublishResult.Disconnected, false)]
    public void SendMessageThrowsOnEveryRefusalButADisconnect(MessagePublishResult result, bool throws)
    {
        var broker = new MessageBroker(new ScriptedTransport(result));

        var error = Record.Exception(() => broker.SendMessage(Message.Create(MessageType.Heartbeat)));

        Assert.Equal(throws, error is BrokerException);
        // Together with the line above, this rules out any other exception when the result is a
        // disconnect.
        Assert.Equal(throws, error != null);
    }

    [Fact]
    public void MessageTypeIsWrittenAndReadByItsWireName()
    {
        var json = JsonSerializer.Serialize(Message.Create(MessageType.ConfigurationChange));

        // A null id is left out.
        Assert.Equal("{\"type\":\"bridge_config_change\",\"payload\":null}", json);
        // The wire name reads back to the same member.
        Assert.Equal(MessageType.ConfigurationChange, JsonSerializer.Deserialize<Message>(json)!.Type);
    }

    /// <summary>
    /// A member sharing another's wire name would serialize to the same JSON and fail here; each
    /// must also read back to itself.
    /// </summary>
    [Fact]
    public void EveryWireEnumMemberHasItsOwnNameAndReadsBack()
    {
        Type[] wireEnums = [typeof(MessageType), typeof(PTTState), typeof(NativeAudioStopReason),
            typeof(NativeAudioStopStatus), typeof(PostSessionEvent), typeof(PostSessionOutcome)];
        foreach (var type in wireEnums)
        {
            var names = new HashSet<string>();
            foreach (var value in Enum.GetValues(type))
            {
                var json = JsonSerializer.Serialize(value, type);
                Assert.True(names.Add(json), $"{type.Name}.{value} repeats {json}");
                Assert.Equal(value, JsonSerializer.Deserialize(json, type));
            }
        }
    }

    /// <summary>
    /// Only the wire name reads: neither the member's own name nor its number is accepted.
    /// </summary>
    [Theory]
    [InlineData("\"Heartbeat\"")]
    [InlineData("3")]
    public void AnUnknownWireNameFailsToRead(string json)
    {
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<MessageType>(json));
    }
}
