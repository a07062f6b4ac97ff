namespace TELTATRO.Messaging.Core.ServiceBus
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;
    using Newtonsoft.Json;
    using Workflow;

    /// <summary>
    ///   A message publisher performs send/publish operations
    /// </summary>
    /// <typeparam name="TMessageBody">The 'shape' of the message body object</typeparam>
    public interface IMessagePublisher<TMessageBody>
    {
        /// <summary>
        ///   Enqueue a message with the supplied message body
        /// </summary>
        /// <param name="messageBody">
        ///   The 'TMessageBody' object which when enqueued will be serialized before 
        ///   being sent to the queue
        /// </param>
        /// <param name="typeNameHandlingOnSerialization">
        ///   Default is 'TypeNameHandling.All.' Option to set the type name handling when 
        ///   serializing the message body object </param>
        Task<EnqueueTaskResponse> EnqueueMessage(TMessageBody messageBody, TypeNameHandling typeNameHandlingOnSerialization = TypeNameHandling.All);

        /// <summary>
        /// This default drops the token and calls the token-free overload, so an implementation
        /// that does not override it cannot cancel the enqueue. TypeNameHandling.All writes $type
        /// into the body, so callers whose consumers do not expect type names pass None, as the
        /// notification hub does.
        /// </summary>
        Task<EnqueueTaskResponse> EnqueueMessage(TMessageBody messageBody, CancellationToken cancellationToken, TypeNameHandling typeNameHandlingOnSerialization = TypeNameHandling.All)
            => EnqueueMessage(messageBody, typeNameHandlingOnSerialization);

        /// <summary>
        ///   Batch enqueue multiple messages with the supplied corresponding message bodies
        /// </summary>
        /// <param name="messageBodies">
        ///   The 'TMessageBody' collection where when enqueued, each item will be serialized before 
        ///   being sent to the queue
        /// </param>
        /// <param name="typeNameHandlingOnSerialization">
        /// Default is 'TypeNameHandling.All.' Option to set the type name handling when serializing the message body object
        /// </param>
        Task<EnqueueTaskResponse> EnqueueMessage(IList<TMessageBody> messageBodies, TypeNameHandling typeNameHandlingOnSerialization = TypeNameHandling.All);

        /// <summary>
        /// Same as the single-message overload: the token is discarded unless the implementation
        /// overrides this. The scheduled overload has no token variant at all.
        /// </summary>
        Task<EnqueueTaskResponse> EnqueueMessage(IList<TMessageBody> messageBodies, CancellationToken cancellationToken, TypeNameHandling typeNameHandlingOnSerialization = TypeNameHandling.All)
            => EnqueueMessage(messageBodies, typeNameHandlingOnSerialization);

        /// <summary>
        ///   Schedule messages for later publish/send
        /// </summary>
        /// <param name="messageBody">The 'TMessageBody' object which when enqueued will be serialized before being sent to the queue</param>
        /// <param name="scheduledEnqueueTimeUtc">The earliest point in the future at which the message should be made available to receivers (Delayed message delivery)</param>
        /// <param name="typeNameHandlingOnSerialization">
        ///  Default is 'TypeNameHandling.All.' Option to set the type name handling when serializing the message body object
        /// </param>
        Task<EnqueueTaskResponse> EnqueueMessage(TMessageBody messageBody, DateTime? scheduledEnqueueTimeUtc, TypeNameHandling typeNameHandlingOnSerialization = TypeNameHandling.All);

        /// <summary>
        ///   Destination entity name for where the publisher will send/publish the message
        /// </summary>
        string MessageExchangePublishersChannelName { get; }
    }
}
