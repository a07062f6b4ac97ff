namespace TELTATRO.Messaging.Core.ServiceBus
{
    /// <summary>
    /// MessageBody is the deserialized form of SerializedMessageBody.
    /// </summary>
    public interface IIncomingMessage<out TMessageBody>
    {
        TMessageBody MessageBody { get; }
        string SerializedMessageBody { get; }

        /// <summary>
        /// The provider-assigned position of the message within its queue.
        /// </summary>
        ulong SequenceNumber { get; }

        /// <summary>
        /// The default always reports false. Implementations that can detect redelivery must
        /// provide their own.
        /// </summary>
        public bool Redelivered => false;
    }
}
