/*
 * Runs a Windows named-pipe server that serves one client at a time, reads delimiter-terminated
 * UTF-8 text from it and passes each message to a subscribed handler along with a connection
 * generation number. Initialize creates the first pipe instance and starts a background loop. The
 * loop waits for a client, reads until the client leaves or fails, tears that instance down, then
 * creates a fresh instance with backoff and waits again. Outbound text goes through TryPublish,
 * which hands bytes to the per-connection OutboundMessageWriter that the loop publishes under
 * stateLock together with its generation. lifecycleLock serializes Initialize against shutdown,
 * and DisposeAsync cancels the loop and waits a bounded time for it to end.
 */
using System.IO.Pipes;
using System.Runtime.ExceptionServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

public class NamedPipeTransport : IMessageTransport
{
    /// <summary>
    /// Used as the read chunk size and as both the in and out buffer sizes of each pipe instance.
    /// </summary>
    private const int BufferSize = 4096;
    /// <summary>
    /// These limits are passed to every OutboundMessageWriter; 8 * 1024 * 1024 is 8,388,608 bytes.
    /// </summary>
    private const int MaxPendingMessages = 64;
    private const long MaxPendingBytes = 8 * 1024 * 1024;
    /// <summary>
    /// Appended to every outbound message and searched for ordinally in inbound text, so any
    /// payload containing this text is split at it.
    /// </summary>
    private const string Delimiter = "<||EOM||>";
    private static readonly TimeSpan ShutdownTimeout = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Recreation delays double from this value (100, 200, 400, 800, 1600, 3200 ms) and then stay
    /// at the 5 second cap.
    /// </summary>
    private static readonly TimeSpan PipeRecreateInitialDelay = TimeSpan.FromMilliseconds(100);
    private static readonly TimeSpan PipeRecreateMaxDelay = TimeSpan.FromSeconds(5);

    private readonly string pipeName;
    private readonly SelsaTix logger;
    private readonly object stateLock = new();
    /// <summary>
    /// A semaphore rather than a lock, because Initialize and DisconnectAsync await while holding
    /// it; stateLock is only held briefly and never across an await.
    /// </summary>
    private readonly SemaphoreSlim lifecycleLock = new(1, 1);

    private NamedPipeServerStream? pipeServer;
    private OutboundMessageWriter? outboundWriter;
    private Func<string, long, Task>? messageHandler;
    private Action? disconnectHandler;
    private CancellationTokenSource? cancellationSource;
    private Task? connectionLoopTask;
    /// <summary>
    /// Incremented once per accepted client; outboundWriterGeneration pairs the current writer with
    /// that number so TryPublish can refuse replies meant for an earlier connection.
    /// </summary>
    private long nextConnectionGeneration;
    private long? outboundWriterGeneration;
    private bool isInitialized;
    private bool disposed;

    public NamedPipeTransport(string pipeName = "aqua-bridge-pipe")
    {
        this.pipeName = pipeName;
        logger = SelsaTix.Shared;
    }

    public async Task Initialize()
    {
        await lifecycleLock.WaitAsync();
        try
        {
            lock (stateLock)
            {
                ThrowIfDisposed();
                if (isInitialized)
                {
                    logger.Debug("Pipe server already initialized");
                    return;
                }
            }

            // These locals shadow the fields and are published only after the pipe is created, so
            // a creation failure leaves the fields untouched.
            var cancellationSource = new CancellationTokenSource();
            NamedPipeServerStream? server = null;
            try
            {
                logger.Debug($"Creating Named Pipe Server with name: {pipeName}");
                server = CreateNewPipeServer();
                lock (stateLock)
                {
                    this.cancellationSource = cancellationSource;
                    pipeServer = server;
                    isInitialized = true;
                }

                // Not awaited: the loop runs in the background and its task is kept so
                // DisconnectAsync can wait for it.
                var connectionLoopTask = HandleConnectionsAsync(server, cancellationSource.Token);
                lock (stateLock)
                {
                    this.connectionLoopTask = connectionLoopTask;
                }

                logger.Debug("Pipe server successfully initialized");
            }
            catch (Exception error)
            {
                // Undoes the partial setup and rethrows with the original stack trace, so the
                // outer catch logs the real failure once.
                cancellationSource.Cancel();
                if (server != null)
                {
                    await DisposePipeAsync(server);
                }

                cancellationSource.Dispose();
                ExceptionDispatchInfo.Capture(error).Throw();
            }
        }
        catch (Exception error)
        {
            logger.Error($"Failed to initialize pipe server: {error}");
            throw;
        }
        finally
        {
            lifecycleLock.Release();
        }
    }

    private async Task HandleConnectionsAsync(
        NamedPipeServerStream initialPipe,
        CancellationToken token)
    {
        // The variable is set to null after each instance is disposed; the loop only returns to
        // the wait once a new instance has been assigned at the end of the iteration.
        NamedPipeServerStream? server = initialPipe;
        while (!token.IsCancellationRequested)
        {
            NamedPipeServerStream connectedServer;
            OutboundMessageWriter? writer = null;
            long connectionGeneration = 0;
            // Tracks whether a client actually connected, so a wait that ends on cancellation or
            // error does not fire the disconnect handler.
            var connected = false;

            try
            {
                logger.Debug("Waiting for client connection...");
                await server!.WaitForConnectionAsync(token);
                connected = true;
                logger.Debug("Client connected!");

                connectedServer = server;
                // The writer captures this specific instance, so its writes can never reach a
                // later client; on a write failure it disposes this pipe, which breaks the pending
                // read and ends the connection.
                writer = new OutboundMessageWriter(
                    (buffer, cancellationToken) =>
                        connectedServer.WriteAsync(buffer, cancellationToken),
                    cancellationToken => new ValueTask(
                        connectedServer.FlushAsync(cancellationToken)),
                    MaxPendingMessages,
                    MaxPendingBytes,
                    exception => QueueConnectionAbort(connectedServer, exception)
                );

                lock (stateLock)
                {
                    // The writer is published only while this instance is still the current
                    // server; if shutdown has already cleared pipeServer, the writer stays private
                    // and is torn down below.
                    connectionGeneration = ++nextConnectionGeneration;
                    if (ReferenceEquals(pipeServer, server))
                    {
                        outboundWriter = writer;
                        outboundWriterGeneration = connectionGeneration;
                    }
                }

                await ReadMessagesAsync(server, connectionGeneration, token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
            catch (ObjectDisposedException) when (token.IsCancellationRequested)
            {
            }
            catch (Exception error)
            {
                logger.Error($"Connection error: {error.Message}");
            }
            finally
            {
                lock (stateLock)
                {
                    if (ReferenceEquals(outboundWriter, writer))
                    {
                        outboundWriter = null;
                        outboundWriterGeneration = null;
                    }
                }
                // The writer is aborted before the pipe is disposed, so queued writes stop rather
                // than hit a closed stream.
                writer?.Abort();

                await DisposePipeAsync(server!);
                server = null;
                if (writer is not null)
                {
                    await writer.DisposeAsync();
                }

                // Fires only for a client that actually connected and only outside shutdown, so
                // disposing the transport never reports a disconnect.
                if (connected && !token.IsCancellationRequested)
                {
                    NotifyDisconnected();
                }
            }

            if (token.IsCancellationRequested)
            {
                break;
            }

            // A null result means cancellation came during the backoff wait.
            var nextServer = await CreateNextPipeServerAsync(token);
            if (nextServer == null)
            {
                break;
            }

            // Cancellation can arrive between creation and this check; the new instance is then
            // disposed without ever being published.
            if (token.IsCancellationRequested)
            {
                await DisposePipeAsync(nextServer);
                break;
            }

            server = nextServer;
            lock (stateLock)
            {
                // Published so DisconnectAsync can dispose it, which ends the pending
                // WaitForConnectionAsync.
                pipeServer = server;
            }
        }

        if (server != null)
        {
            await DisposePipeAsync(server);
        }
    }

    private async Task<NamedPipeServerStream?> CreateNextPipeServerAsync(
        CancellationToken token)
    {
        // Retries until an instance is created or the token is cancelled; there is no attempt
        // limit.
        var delay = PipeRecreateInitialDelay;
        while (!token.IsCancellationRequested)
        {
            try
            {
                return CreateNewPipeServer();
            }
            catch (Exception error)
            {
                logger.Error(
                    $"Failed to create the next pipe server instance: {error.Message}"
                );
            }

            try
            {
                await Task.Delay(delay, token);
            }
            catch (OperationCanceledException)
            {
                return null;
            }

            var nextDelay = delay * 2;
            delay = nextDelay < PipeRecreateMaxDelay
                ? nextDelay
                : PipeRecreateMaxDelay;
        }

        return null;
    }

    private async Task ReadMessagesAsync(
        NamedPipeServerStream server,
        long connectionGeneration,
        CancellationToken token)
    {
        var buffer = new byte[BufferSize];
        var messageBuilder = new StringBuilder();

        while (!token.IsCancellationRequested && server.IsConnected)
        {
            using var streamMessage = new MemoryStream();
            // The pipe is in message mode, so one pipe message larger than 4096 bytes arrives over
            // several reads until IsMessageComplete is true.
            do
            {
                var bytes = await server.ReadAsync(buffer.AsMemory(), token);
                // Zero bytes means the client closed its end; any text not yet ended by a
                // delimiter is dropped along with the connection.
                if (bytes == 0) return;
                await streamMessage.WriteAsync(buffer.AsMemory(0, bytes), token);
            } while (!server.IsMessageComplete);

            // Each pipe message is decoded on its own and appended to the leftover text, so a
            // logical message may span several pipe messages.
            messageBuilder.Append(
                Encoding.UTF8.GetString(streamMessage.ToArray())
            );
            var accumulated = messageBuilder.ToString();
            int delimiterIndex;
            // For accumulated text "a<||EOM||>b<||EOM||>c", the handler receives "a" and then "b",
            // and "c" is kept for the next pipe message.
            while ((delimiterIndex = accumulated.IndexOf(
                Delimiter,
                StringComparison.Ordinal)) != -1)
            {
                var message = accumulated[..delimiterIndex];
                var handler = messageHandler;
                if (handler != null)
                {
                    // Handlers are awaited one at a time, so a slow handler holds up further reads
                    // on this connection.
                    await handler(message, connectionGeneration);
                }

                accumulated = accumulated[(delimiterIndex + Delimiter.Length)..];
            }

            messageBuilder.Clear();
            messageBuilder.Append(accumulated);
        }
    }

    /// <summary>
    /// Replaces any earlier handler; the field is read again for every message, so a replacement
    /// applies from the next message on.
    /// </summary>
    public void Subscribe(Func<string, long, Task> handler)
    {
        messageHandler = handler;
    }

    public void SetDisconnectHandler(Action handler)
    {
        disconnectHandler = handler;
    }

    /// <summary>
    /// The generation check is skipped when no expected value is given. With an expected value of 3
    /// while the current connection is 4, the result is Disconnected, so a reply to an earlier
    /// client is not sent to a new one.
    /// </summary>
    public MessagePublishResult TryPublish(
        string message,
        long? expectedConnectionGeneration = null)
    {
        OutboundMessageWriter? writer;

        lock (stateLock)
        {
            if (disposed)
            {
                return MessagePublishResult.Disposed;
            }

            writer = outboundWriter;
            if (expectedConnectionGeneration.HasValue
                && expectedConnectionGeneration != outboundWriterGeneration)
            {
                return MessagePublishResult.Disconnected;
            }
        }

        if (writer == null)
        {
            return MessagePublishResult.Disconnected;
        }

        // Encoded with the delimiter appended, which matches the framing that ReadMessagesAsync
        // expects from the client.
        return writer.TryEnqueue(Encoding.UTF8.GetBytes(message + Delimiter));
    }

    private async Task DisconnectAsync()
    {
        await lifecycleLock.WaitAsync();
        try
        {
            CancellationTokenSource? source;
            Task? task;
            NamedPipeServerStream? server;
            OutboundMessageWriter? writer;

            // All fields are swapped out under one lock, so a concurrent TryPublish sees no writer
            // and Initialize can start again afterwards.
            lock (stateLock)
            {
                source = cancellationSource;
                task = connectionLoopTask;
                server = pipeServer;
                writer = outboundWriter;
                cancellationSource = null;
                connectionLoopTask = null;
                pipeServer = null;
                outboundWriter = null;
                outboundWriterGeneration = null;
                isInitialized = false;
            }

            // Cancelling the token and disposing the pipe together unblock the loop whether it is
            // waiting for a client or reading; each wait is capped at ShutdownTimeout, and on
            // timeout shutdown carries on with only a log entry.
            source?.Cancel();
            writer?.Abort();
            if (server != null)
            {
                try
                {
                    await DisposePipeAsync(server).WaitAsync(ShutdownTimeout);
                }
                catch (TimeoutException)
                {
                    logger.Error("Timed out while disposing the pipe connection");
                }
            }

            if (task != null)
            {
                try
                {
                    await task.WaitAsync(ShutdownTimeout);
                }
                catch (TimeoutException)
                {
                    logger.Error("Timed out while stopping the pipe connection loop");
                }
            }

            source?.Dispose();
        }
        finally
        {
            lifecycleLock.Release();
        }
    }

    private void QueueConnectionAbort(
        NamedPipeServerStream server,
        Exception exception)
    {
        // Runs on the thread pool so the writer's failure callback returns at once instead of
        // disposing the pipe inline.
        _ = Task.Run(() =>
        {
            logger.Error($"Outbound pipe writer failed: {exception.Message}");
            try
            {
                server.Dispose();
            }
            catch (Exception disposalError)
            {
                logger.Error($"Failed to abort pipe connection: {disposalError.Message}");
            }
        });
    }

    private async Task DisposePipeAsync(NamedPipeServerStream server)
    {
        // pipeServer is cleared only if it still refers to this instance, so a newer instance
        // stays published.
        lock (stateLock)
        {
            if (ReferenceEquals(pipeServer, server))
            {
                pipeServer = null;
            }
        }

        try
        {
            // Disconnect errors are ignored because the pipe may already be broken or disposed by
            // another path.
            if (server.IsConnected)
            {
                server.Disconnect();
            }
        }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
        catch (InvalidOperationException) { }

        await server.DisposeAsync();
    }

    private void NotifyDisconnected()
    {
        try
        {
            // Handler exceptions are logged here so they cannot escape from the connection loop's
            // finally block.
            disconnectHandler?.Invoke();
        }
        catch (Exception error)
        {
            logger.Error($"Disconnect handler failed: {error.Message}");
        }
    }

    private NamedPipeServerStream CreateNewPipeServer()
    {
        var pipeSecurity = new PipeSecurity();

        // Throws if the current identity has no user SID, which the retry loop treats as a failed
        // creation.
        var currentUserSid = WindowsIdentity.GetCurrent().User
            ?? throw new InvalidOperationException(
                "The bridge user has no SID."
            );
        // The current user receives read/write, instance-creation and attribute rights, and the
        // network logon SID is denied all access.
        pipeSecurity.AddAccessRule(new PipeAccessRule(
            currentUserSid,
            PipeAccessRights.ReadWrite
                | PipeAccessRights.CreateNewInstance
                | PipeAccessRights.ReadExtendedAttributes
                | PipeAccessRights.WriteExtendedAttributes
                | PipeAccessRights.ReadAttributes
                | PipeAccessRights.WriteAttributes
                | PipeAccessRights.ReadPermissions,
            AccessControlType.Allow
        ));
        pipeSecurity.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
            PipeAccessRights.FullControl,
            AccessControlType.Deny
        ));

        // Message transmission mode here is what allows ReadMessagesAsync to rely on
        // IsMessageComplete.
        return NamedPipeServerStreamAcl.Create(
            pipeName,
            PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Message,
            PipeOptions.Asynchronous,
            BufferSize,
            BufferSize,
            pipeSecurity
        );
    }

    public void Dispose()
    {
        // Blocks the calling thread until asynchronous disposal has completed.
        DisposeAsync().AsTask().GetAwaiter().GetResult();
    }

    public async ValueTask DisposeAsync()
    {
        lock (stateLock)
        {
            if (disposed)
            {
                return;
            }

            // Set under stateLock so a second call returns at once and later TryPublish calls
            // report Disposed.
            disposed = true;
        }

        await DisconnectAsync();
    }

    /// <summary>
    /// Called inside stateLock from Initialize so the check reads a stable value.
    /// </summary>
    private void ThrowIfDisposed()
    {
        if (disposed)
        {
            throw new ObjectDisposedException(nameof(NamedPipeTransport));
        }
    }
}
