/// <summary>
/// Raised by MessageBroker when a message cannot be decoded, encoded or handed to the transport.
/// </summary>
public class BrokerException : Exception
{
    public BrokerException(string message)
        : base(message)
    {
    }
}
