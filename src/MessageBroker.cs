/// <summary>
/// Bridges Message objects and an IMessageTransport that carries strings. Incoming strings are
/// deserialized and passed, with their connection generation, to a single replaceable handler.
/// Outgoing messages are serialized and published. Initialize registers the receive callback and
/// starts the transport, and messages decoded while no handler is set are discarded.
/// </summary>
public class MessageBroker : IAsyncDisposable, IDisposable {
    private readonly IMessageTransport transport;
    private Func<Message, long, Task>? messageHandler;
    private readonly SelsaTix logger;
    private bool _disposed = false;
    
    public MessageBroker(IMessageTransport transport)
    {
        this.transport = transport;
        this.logger = SelsaTix.Shared;
    }
    
    public async Task Initialize() {
        // Subscribe to receive messages from transport
        transport.Subscribe(HandleMessage);
        
        // Start the transport
        await transport.Initialize();
    }
    
    /// <summary>
    /// No failure reaches the transport: bad JSON, a JSON null (via BrokerException) and handler
    /// exceptions are all logged with the text truncated.
    /// </summary>
    private async Task HandleMessage(string messageString, long connectionGeneration) {
        try {
            Message? message = System.Text.Json.JsonSerializer.Deserialize<Message>(messageString);

            if (message == null)
                throw new BrokerException("Failed to deserialize message");

            if (messageHandler != null)
                await messageHandler(message, connectionGeneration);
        }
        catch (System.Text.Json.JsonException)
        {
            logger.Error($"Unable to decode message: {TruncateForLog(messageString)}");
        }
        catch (Exception e)
        {
            logger.Error($"Error processing message: {e.Message}, Message: {TruncateForLog(messageString)}");
        }
    }
    
    private static string TruncateForLog(string value, int maxLength = 500)
        => value.Length <= maxLength ? value : $"{value[..maxLength]}… [truncated, {value.Length} chars total]";
    
    public void SendMessage(Message message) {
        MessagePublishResult result = TrySendMessage(message);
        // Disconnected is tolerated silently; any other non-success result throws.
        if (result != MessagePublishResult.Success && result != MessagePublishResult.Disconnected) {
            throw new BrokerException($"Failed to send message: transport returned {result}");
        }
    }

    public MessagePublishResult TrySendMessage(Message message, long? expectedConnectionGeneration = null) {
        string messageString;
        
        try {
            messageString = System.Text.Json.JsonSerializer.Serialize(message);
        }
        catch (Exception e) {
            throw new BrokerException("Failed to encode message: " + e.Message);
        }
        
        // The expected generation goes to the transport unchanged and is null unless the caller
        // supplies one.
        return transport.TryPublish(messageString, expectedConnectionGeneration);
    }
    
    public void SetMessageHandler(Func<Message, long, Task> handler) {
        this.messageHandler = handler;
    }

    public void SetDisconnectHandler(Action? handler) {
        transport.SetDisconnectHandler(handler);
    }
    
    public void Dispose() {
        // Call async dispose synchronously for compatibility
        DisposeAsync().AsTask().GetAwaiter().GetResult();
    }

    public async ValueTask DisposeAsync() {
        // The flag makes repeated disposal a no-op after the first call.
        if (!_disposed) {
            _disposed = true;
            await transport.DisposeAsync();
        }
    }
}
