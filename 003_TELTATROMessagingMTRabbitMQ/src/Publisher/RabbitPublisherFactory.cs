using System;
using System.Threading;
using System.Threading.Tasks;
using TELTATRO.Common.Logging;
using TELTATRO.Messaging.Core.ServiceBus;
using TELTATRO.Messaging.Core.ServiceBus.Configuration;
using TELTATRO.Messaging.MTRabbitMQ.Configuration;

namespace TELTATRO.Messaging.MTRabbitMQ.Publisher;

/// <summary>
/// Creates queue and topic publishers that all share one connection provider, so publishers from
/// the same factory draw on the same pooled connections. Disposing the factory closes that connection.
/// </summary>
public class RabbitPublisherFactory<TMessageBody> : IServiceBusPublisherFactory<TMessageBody>, IAsyncDisposable
        where TMessageBody : class
{
    private readonly IRabbitServiceBusConfiguration _rabbitServiceBusConfiguration;
    private readonly IErrorLogger _errorLogger;
    private readonly TimeSpan? _retryBudget;
    private readonly RabbitConnectionProvider _connectionProvider;
    private readonly CancellationToken _lifetimeToken;

    /// <summary>
    /// A null errorLogger is allowed; publishers then log nothing and send without retries. The
    /// lifetime token is passed to every publisher and cancels all their sends.
    /// </summary>
    public RabbitPublisherFactory(
        IRabbitServiceBusConfiguration rabbitServiceBusConfiguration,
        IErrorLogger errorLogger,
        TimeSpan? retryBudget = null,
        CancellationToken lifetimeToken = default)
    {
        if (rabbitServiceBusConfiguration == null)
        {
            throw new ArgumentNullException(nameof(rabbitServiceBusConfiguration));
        }
        if (string.IsNullOrEmpty(rabbitServiceBusConfiguration.RabbitHost))
        {
            throw new ArgumentException("RabbitServiceBusConfiguration has no RabbitHost");
        }

        _rabbitServiceBusConfiguration = rabbitServiceBusConfiguration;
        _errorLogger = errorLogger;
        _retryBudget = retryBudget;
        _lifetimeToken = lifetimeToken;

        // Built once here and passed to every publisher below; publishers created outside the
        // factory build their own.
        _connectionProvider = new RabbitConnectionProvider(
            ServiceBus.RabbitConnectionFactory.ForPublisher(rabbitServiceBusConfiguration));

        _errorLogger?.AddToSystemLog(
            $"MTRPublisherFactory<{typeof(TMessageBody).Name}>: serviceBusConfiguration = " +
            _rabbitServiceBusConfiguration.ToLogText(),
            LogMetaData.None);
    }

    public IMessagePublisher<TMessageBody> CreateMessagePublisher(
        KnownService knownService, bool useRoutingSlipWorkflows)
    {
        // Service Bus Topics don't exist on RabbitMQ — topic-based routing uses a topic exchange now.
        if (knownService == KnownService.Manager || knownService == KnownService.AuxilliaryWorkflowManager)
        {
            throw new NotImplementedException();
        }

        var queueMessagingConfiguration = new KnownServiceQueueMessagingConfiguration(knownService, useRoutingSlipWorkflows);

        return new RabbitQueueMessagePublisher<TMessageBody>(_rabbitServiceBusConfiguration, queueMessagingConfiguration, _errorLogger,
            _retryBudget, _connectionProvider, _lifetimeToken);
    }

    public IMessagePublisher<TMessageBody> CreateMessagePublisher(
        MessagingConfiguration serviceMessagingConfiguration)
    {
        if (serviceMessagingConfiguration == null)
        {
            throw new ArgumentNullException(nameof(serviceMessagingConfiguration));
        }

        // Checked by type first, because only a TopicMessagingConfiguration carries the TopicName
        // the topic publisher requires.
        if (serviceMessagingConfiguration is TopicMessagingConfiguration topicMessagingConfiguration)
        {
            return new RabbitTopicMessagePublisher<TMessageBody>(_rabbitServiceBusConfiguration,
                topicMessagingConfiguration, _errorLogger, _retryBudget, _connectionProvider, _lifetimeToken);
        }

        // Topic (fan-out) configurations should always supply a TopicMessagingConfiguration so the
        // topic name is available.
        if (serviceMessagingConfiguration.MessageExchangeType == MessageExchangeType.Topic)
        {
            throw new ArgumentException(
                "A Topic configuration must derive from TopicMessagingConfiguration so the topic name is available.",
                nameof(serviceMessagingConfiguration));
        }

        // Every other exchange type is sent to a named queue.
        return new RabbitQueueMessagePublisher<TMessageBody>(_rabbitServiceBusConfiguration,
            serviceMessagingConfiguration, _errorLogger, _retryBudget, _connectionProvider, _lifetimeToken);
    }

    /// <summary>
    /// The channel name is lower-cased, as the subscriber factory does, so both reach the same
    /// queue; nothing else is checked here, and the queue publisher rejects a null or empty name.
    /// </summary>
    public IMessagePublisher<TMessageBody> CreateMessagePublisher(string forChannelName)
    {
        return new RabbitQueueMessagePublisher<TMessageBody>(_rabbitServiceBusConfiguration, forChannelName?.ToLower(),
            _errorLogger, _retryBudget, _connectionProvider, _lifetimeToken);
    }

    public ValueTask DisposeAsync() => _connectionProvider.DisposeAsync();
}
