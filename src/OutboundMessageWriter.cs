/// <summary>
/// Writes one connection's outbound messages on a single background loop, so senders never block
/// on the pipe and messages leave in the order they were queued.
/// </summary>
internal sealed class OutboundMessageWriter : IAsyncDisposable
{
    private readonly Func<ReadOnlyMemory<byte>, CancellationToken, ValueTask> write;
    private readonly Func<CancellationToken, ValueTask> flush;
    private readonly int maxPendingMessages;
    private readonly long maxPendingBytes;
    private readonly Action<Exception> onFailure;
    private readonly object queueLock = new();
    private readonly Queue<byte[]> pending = new();
    private readonly SemaphoreSlim pendingSignal = new(0);
    private readonly CancellationTokenSource cancellation = new();
    private readonly Task writeLoop;
    private long pendingBytes;
    private bool aborted;

    public OutboundMessageWriter(
        Func<ReadOnlyMemory<byte>, CancellationToken, ValueTask> write,
        Func<CancellationToken, ValueTask> flush,
        int maxPendingMessages,
        long maxPendingBytes,
        Action<Exception> onFailure)
    {
        this.write = write;
        this.flush = flush;
        this.maxPendingMessages = maxPendingMessages;
        this.maxPendingBytes = maxPendingBytes;
        this.onFailure = onFailure;
        writeLoop = Task.Run(WriteLoopAsync);
    }

    /// <summary>
    /// The limits count only buffers still waiting in the queue, not the one being written.
    /// </summary>
    public MessagePublishResult TryEnqueue(byte[] buffer)
    {
        lock (queueLock)
        {
            if (aborted)
            {
                return MessagePublishResult.Disconnected;
            }

            if (pending.Count >= maxPendingMessages
                || pendingBytes + buffer.Length > maxPendingBytes)
            {
                return MessagePublishResult.Backpressured;
            }

            pending.Enqueue(buffer);
            pendingBytes += buffer.Length;
            // Released under the lock, so DisposeAsync cannot dispose the semaphore between the
            // enqueue and the signal.
            pendingSignal.Release();
        }

        return MessagePublishResult.Success;
    }

    /// <summary>
    /// Stops the loop and drops whatever is still queued. A write cut short by this is not
    /// reported as a failure.
    /// </summary>
    public void Abort()
    {
        lock (queueLock)
        {
            if (aborted)
            {
                return;
            }

            aborted = true;
            pending.Clear();
            pendingBytes = 0;
        }

        cancellation.Cancel();
    }

    private async Task WriteLoopAsync()
    {
        var token = cancellation.Token;
        try
        {
            while (true)
            {
                await pendingSignal.WaitAsync(token);

                byte[] buffer;
                lock (queueLock)
                {
                    // An abort may have emptied the queue after the signal was counted.
                    if (aborted)
                    {
                        return;
                    }

                    buffer = pending.Dequeue();
                    pendingBytes -= buffer.Length;
                }

                await write(buffer, token);
                await flush(token);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception error) when (!token.IsCancellationRequested)
        {
            // The loop ends here, so the callback runs once; later messages are refused as
            // Disconnected rather than queued behind a broken stream.
            lock (queueLock)
            {
                aborted = true;
                pending.Clear();
                pendingBytes = 0;
            }

            onFailure(error);
        }
        catch (Exception)
        {
            // Errors after Abort come from the stream being closed under the write and are
            // expected.
        }
    }

    public async ValueTask DisposeAsync()
    {
        Abort();
        await writeLoop;
        cancellation.Dispose();
        pendingSignal.Dispose();
    }
}
