/// <summary>
/// Outcome of handing one message to a transport. Only Success means the message was queued for
/// the client.
/// </summary>
public enum MessagePublishResult
{
    Success,
    /// <summary>
    /// The connection's outbound queue is full, so the message was dropped.
    /// </summary>
    Backpressured,
    /// <summary>
    /// No client is connected, or not the one the message was meant for.
    /// </summary>
    Disconnected,
    Disposed
}

/// <summary>
/// Carries message text to and from one client. Messages are passed bare; framing belongs to the
/// transport.
/// </summary>
public interface IMessageTransport : IAsyncDisposable
{
    Task Initialize();

    /// <summary>
    /// The handler gets each incoming message with the generation of the connection it came from.
    /// </summary>
    void Subscribe(Func<string, long, Task> handler);

    void SetDisconnectHandler(Action? handler);

    /// <summary>
    /// Queues a message without blocking. With expectedConnectionGeneration given, the message is
    /// refused unless that connection is still the current one.
    /// </summary>
    MessagePublishResult TryPublish(string message, long? expectedConnectionGeneration = null);
}
