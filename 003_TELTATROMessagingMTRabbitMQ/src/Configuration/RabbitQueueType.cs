namespace TELTATRO.Messaging.MTRabbitMQ.Configuration;

/// <summary>
/// The RabbitMQ queue type declared for every queue. Must be declared before publishing or consuming,
/// the same way a Service Bus queue must exist before use.
/// </summary>
public enum RabbitQueueType
{
    /// <summary>
    /// Classic queue. Safe on every RabbitMQ 3.8 and later server, including single node local development.
    /// This is the default so an unconfigured deployment works anywhere.
    /// </summary>
    ServerDefault = 0,

    /// <summary>A classic queue declared explicitly with <c>x-queue-type = classic</c>.</summary>
    Classic,

    /// <summary>
    /// Quorum queue. The RabbitMQ equivalent of an Azure Service Bus FIFO queue, replicated and consistent.
    /// Requires a 3.8 or later cluster, and some queue arguments differ from classic queues.
    /// </summary>
    Quorum
}
