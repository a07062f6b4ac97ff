using TELTATRO.Messaging.Core.ServiceBus;

namespace TELTATRO.Messaging.MTRabbitMQ.Configuration;

/// <summary>
/// RabbitMQ flavoured service bus configuration. Mirrors the Service Bus configuration with
/// RabbitMQ host/credentials/virtual host in place of the Service Bus connection string.
/// </summary>
// ReSharper disable once ClassNeverInstantiated.Global
public class RabbitServiceBusConfiguration : IRabbitServiceBusConfiguration
{
    /// <summary>
    /// Required at initialization; the publishers also reject an empty RabbitHost, and the queue
    /// publisher uses CallingApplicationName as its exchange name.
    /// </summary>
    public required string RabbitHost { get; set; }
    public string RabbitUsername { get; set; }
    /// <summary>
    /// Never included in ToLogText.
    /// </summary>
    public string RabbitPassword { get; set; }
    public string VirtualHost { get; set; }
    public required string CallingApplicationName { get; set; }

    public bool DebugMode { get; set; }

    public RabbitQueueType QueueType { get; set; } = RabbitQueueType.ServerDefault;

    /// <summary>Per channel consumer prefetch. 1 keeps message distribution fair across consumers.</summary>
    public ushort? PrefetchCount { get; set; } = 1;

    /// <summary>Delay applied before a transiently failed message is requeued. Milliseconds.</summary>
    public int? NackDelayMilliseconds { get; set; } = 15000;

    /// <summary>Maximum delivery attempts before a message is dead lettered.</summary>
    public int MaxDeliveryAttempts { get; set; } = 5;
}
