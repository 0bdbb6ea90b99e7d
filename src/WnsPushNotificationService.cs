using System.Text.Json;
using Microsoft.Windows.PushNotifications;

/// <summary>
/// Opens a WNS channel for the configured remote id through the Windows App SDK and forwards the
/// channel and every push received to the app. Failures are logged and never reach the caller.
/// </summary>
internal sealed class WnsPushNotificationService : IDisposable
{
    private const string Provider = "wns";

    private static readonly SelsaTix logger = SelsaTix.Shared;

    private readonly Func<Message, long?, MessagePublishResult> send;
    private readonly Func<bool> isDictating;
    private readonly object gate = new();
    private readonly CancellationTokenSource disposal = new();
    private string? remoteId;
    private bool registered;
    private bool disposed;

    /// <summary>
    /// isDictating is handed to the runtime install, which holds its download back while the user
    /// dictates.
    /// </summary>
    internal WnsPushNotificationService(
        Func<Message, long?, MessagePublishResult> send,
        Func<bool> isDictating
    )
    {
        this.send = send;
        this.isDictating = isDictating;
    }

    /// <summary>
    /// Returns at once; the runtime install and channel request run in the background. The same id
    /// again does nothing, because every config change calls this.
    /// </summary>
    internal void Start(string remoteId, string? updateBaseUrl)
    {
        lock (gate)
        {
            if (disposed || remoteId == this.remoteId)
                return;
            this.remoteId = remoteId;
        }

        _ = StartAsync(remoteId, updateBaseUrl, disposal.Token);
    }

    private async Task StartAsync(string id, string? updateBaseUrl, CancellationToken cancellationToken)
    {
        try
        {
            if (!Guid.TryParse(id, out var remoteGuid))
            {
                logger.Warning($"Push notifications are off: remote id {id} is not a GUID");
                return;
            }

            // The update host is where a missing runtime is installed from.
            if (!await WindowsAppRuntime.InitializeAsync(updateBaseUrl, isDictating, cancellationToken))
            {
                logger.Warning("Push notifications are off: Windows App Runtime is not available");
                return;
            }

            if (!PushNotificationManager.IsSupported())
            {
                logger.Warning("Push notifications are not supported on this machine");
                return;
            }

            var manager = PushNotificationManager.Default;
            lock (gate)
            {
                if (disposed)
                    return;
                // The handler is attached before Register so no push arriving in between is lost,
                // and both happen once per process even when the remote id changes.
                if (!registered)
                {
                    manager.PushReceived += OnPushReceived;
                    manager.Register();
                    registered = true;
                }
            }

            var result = await manager.CreateChannelAsync(remoteGuid).AsTask(cancellationToken);
            if (result.Status != PushNotificationChannelStatus.CompletedSuccess)
            {
                logger.Warning(
                    $"Push notification channel failed: {result.Status} 0x{result.ExtendedError?.HResult:X8}"
                );
                return;
            }

            var channel = result.Channel;
            lock (gate)
            {
                // A later Start with another id, or Dispose, makes this channel stale.
                if (disposed || this.remoteId != id)
                    return;
                Publish(
                    Message.Create(
                        MessageType.PushNotificationChannel,
                        new PushNotificationChannelPayload(
                            Provider,
                            channel.Uri.AbsoluteUri,
                            channel.ExpirationTime.ToUniversalTime().ToString("O")
                        )
                    )
                );
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        catch (Exception e)
        {
            logger.Warning($"Push notification setup failed: 0x{e.HResult:X8} {e.Message}");
        }
    }

    private void OnPushReceived(PushNotificationManager sender, PushNotificationReceivedEventArgs args)
    {
        try
        {
            // The payload is the JSON the server posted, passed on unparsed as the envelope.
            var envelope = JsonSerializer.Deserialize<JsonElement>(args.Payload);
            lock (gate)
            {
                if (disposed)
                    return;
                Publish(
                    Message.Create(
                        MessageType.PushNotificationReceived,
                        new PushNotificationReceivedPayload(Provider, envelope)
                    )
                );
            }
        }
        catch (Exception e)
        {
            logger.Warning($"Push notification could not be forwarded: {e.Message}");
        }
    }

    private void Publish(Message message)
    {
        var result = send(message, null);
        if (result != MessagePublishResult.Success)
            logger.Warning($"Push notification message not sent: transport returned {result}");
    }

    public void Dispose()
    {
        bool unregister;
        lock (gate)
        {
            if (disposed)
                return;
            disposed = true;
            unregister = registered;
        }

        disposal.Cancel();
        if (unregister)
        {
            try
            {
                PushNotificationManager.Default.PushReceived -= OnPushReceived;
                PushNotificationManager.Default.Unregister();
            }
            catch (Exception e)
            {
                logger.Warning($"Push notification unregister failed: {e.Message}");
            }
        }
    }
}
