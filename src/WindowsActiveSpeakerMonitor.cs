/// <summary>
/// One read of the Meet roster. Blind names why no roster was found and is null when one was.
/// </summary>
internal sealed record ActiveSpeakersSnapshot(ActiveSpeakerParticipant[] Participants, string? Blind);

/// <summary>
/// Reads the Meet roster for one request at a time and sends every read as active_speakers on the
/// connection that asked for it.
/// </summary>
internal sealed class WindowsActiveSpeakerMonitor(Func<Message, long?, MessagePublishResult> send) : IAsyncDisposable
{
    /// <summary>
    /// A little above the reader's 400 ms budget, so a slow read is followed by the next one at once
    /// instead of piling up ticks.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);
    private readonly object gate = new();
    private readonly List<Task> workers = [];
    private CancellationTokenSource? cancellation;
    private string? requestId;

    internal void Start(ActiveSpeakerRequest request, long connectionGeneration)
    {
        CancellationTokenSource next;
        lock (gate)
        {
            // A new request replaces the running loop without waiting for it; its late reads are
            // dropped by Publish.
            cancellation?.Cancel();
            requestId = request.RequestId;
            next = new CancellationTokenSource();
            cancellation = next;
            workers.RemoveAll(static task => task.IsCompleted);
            workers.Add(Task.Run(() => Poll(request, connectionGeneration, next)));
        }
    }

    internal void Stop(string? id = null)
    {
        lock (gate)
        {
            if (id != null && id != requestId) return;
            requestId = null;
            cancellation?.Cancel();
            cancellation = null;
        }
    }

    private void Publish(string id, CancellationTokenSource owner, long connectionGeneration, ActiveSpeakersSnapshot snapshot)
    {
        lock (gate)
        {
            // Checked under the lock so a replaced or stopped loop cannot send after the newer
            // request took over.
            if (requestId == id && ReferenceEquals(cancellation, owner) && !owner.IsCancellationRequested)
                send(Message.Create(MessageType.ActiveSpeakers,
                    new ActiveSpeakersPayload(id, snapshot.Participants, snapshot.Blind)), connectionGeneration);
        }
    }

    private async Task Poll(ActiveSpeakerRequest request, long connectionGeneration, CancellationTokenSource owner)
    {
        try
        {
            // One reader per request keeps its cached browser target and the self names it learns
            // for the whole loop.
            using var reader = new MeetSpeakerReader(request.SelfNames ?? []);
            using var timer = new PeriodicTimer(PollInterval);
            // The first read runs at once so the request is answered without waiting a tick.
            do Publish(request.RequestId, owner, connectionGeneration, reader.Read(owner.Token));
            while (await timer.WaitForNextTickAsync(owner.Token));
        }
        catch (OperationCanceledException) when (owner.IsCancellationRequested) { }
        catch (Exception ex)
        {
            SelsaTix.Shared.Warning($"Active speaker monitor stopped: {ex.Message}");
        }
        finally
        {
            lock (gate)
            {
                // A loop that ended on its own clears the request, unless a newer Start owns it.
                if (ReferenceEquals(cancellation, owner)) { cancellation = null; requestId = null; }
            }
            owner.Dispose();
        }
    }

    public async ValueTask DisposeAsync()
    {
        Task[] active;
        lock (gate) { Stop(); active = workers.ToArray(); }
        await Task.WhenAll(active);
    }
}
