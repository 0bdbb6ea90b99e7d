/*
 * Cuts a stream of float samples into fixed-size chunks, and runs posted callbacks one at a time
 * on a background task. FloatAudioChunkBuffer keeps any leftover samples between Append calls
 * until they make a full chunk or are taken by Flush. SerialAudioDelegateQueue feeds an unbounded
 * channel that a single worker reads in posting order, logging any callback that throws instead of
 * stopping. DrainAsync waits until everything queued before it has run, and DisposeAsync closes
 * the channel and gives the worker 200 ms to finish.
 */
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Channels;

internal sealed class FloatAudioChunkBuffer
{
    private readonly int chunkSampleCount;
    private readonly List<float> pendingSamples = [];

    internal FloatAudioChunkBuffer(int chunkSampleCount)
    {
        if (chunkSampleCount <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(chunkSampleCount));
        }

        this.chunkSampleCount = chunkSampleCount;
    }

    /// <summary>
    /// Returns only whole chunks, in order. With chunkSampleCount 4 and ten samples appended, two
    /// arrays of four come back and two samples stay pending for the next call. Each chunk is a
    /// fresh array.
    /// </summary>
    internal IReadOnlyList<float[]> Append(ReadOnlySpan<float> samples)
    {
        var completeChunks = new List<float[]>();
        foreach (var sample in samples)
        {
            pendingSamples.Add(sample);
            if (pendingSamples.Count == chunkSampleCount)
            {
                completeChunks.Add(pendingSamples.ToArray());
                pendingSamples.Clear();
            }
        }

        return completeChunks;
    }

    /// <summary>
    /// Returns the partial chunk left over, or null when nothing is pending, so a caller never gets
    /// an empty array.
    /// </summary>
    internal float[]? Flush()
    {
        if (pendingSamples.Count == 0)
        {
            return null;
        }

        var chunk = pendingSamples.ToArray();
        pendingSamples.Clear();
        return chunk;
    }

    internal void Clear() => pendingSamples.Clear();
}

internal sealed class SerialAudioDelegateQueue : IAsyncDisposable
{
    private static readonly TimeSpan ShutdownTimeout = TimeSpan.FromMilliseconds(200);
    private readonly Channel<Action> channel;
    private readonly Task worker;
    private readonly SelsaTix logger;

    internal SerialAudioDelegateQueue()
    {
        logger = SelsaTix.Shared;
        // A single reader keeps callbacks in order. Posts may come from several threads, and
        // continuations don't run inline on a writer's thread.
        channel = Channel.CreateUnbounded<Action>(new() { SingleReader = true, SingleWriter = false, AllowSynchronousContinuations = false });
        worker = Task.Run(ProcessAsync);
    }

    /// <summary>
    /// Once DisposeAsync has completed the writer, TryWrite returns false and the callback is
    /// dropped without notice.
    /// </summary>
    internal void Post(Action callback) => channel.Writer.TryWrite(callback);

    /// <summary>
    /// Queues a marker callback behind everything already posted, so it completes only after those
    /// callbacks have run. Returns false if that takes longer than timeout.
    /// </summary>
    internal async Task<bool> DrainAsync(TimeSpan timeout)
    {
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // If the channel is already closed, nothing queued can still run, so the marker is
        // completed here and the wait succeeds at once.
        if (!channel.Writer.TryWrite(() => completion.TrySetResult()))
        {
            completion.TrySetResult();
        }

        try
        {
            await completion.Task.WaitAsync(timeout);
            return true;
        }
        catch (TimeoutException)
        {
            return false;
        }
    }

    private async Task ProcessAsync()
    {
        // Ends when the writer is completed and the channel is empty.
        await foreach (var callback in channel.Reader.ReadAllAsync())
        {
            try
            {
                callback();
            }
            catch (Exception error)
            {
                logger.Error("Native audio delegate callback failed:", error);
            }
        }
    }

    /// <summary>
    /// Closing the writer lets the worker finish the callbacks already queued before it exits. If
    /// it takes longer than ShutdownTimeout, a warning is logged and
    /// NativeAudioDeliveryTimeoutException is thrown.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        channel.Writer.TryComplete();
        try
        {
            await worker.WaitAsync(ShutdownTimeout);
        }
        catch (TimeoutException)
        {
            logger.Warning("Timed out while shutting down native audio delegate callbacks.");
            throw new NativeAudioDeliveryTimeoutException();
        }
    }
}
