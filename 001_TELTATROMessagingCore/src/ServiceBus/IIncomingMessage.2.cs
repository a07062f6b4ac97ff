namespace TELTATRO.Messaging.Core.ServiceBus
{
    /// <summary>
    /// MessageBody is the deserialized form of SerializedMessageBody.
    /// </summary>
    public interface IIncomingMessage<out TMessageBody>
    {
        TMessageBody MessageBody { get; }
        string SerializedMessageBody { get; }
        ulong SequenceNumber { get; }
    }
}
