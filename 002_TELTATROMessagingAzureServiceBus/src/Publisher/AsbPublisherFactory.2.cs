/*
 * Builds queue or topic publishers for one message body type. Each publisher gets the same Service
 * Bus settings, error logger and retry budget, all captured at construction. The constructor logs
 * the settings as JSON after masking shared access secrets. Each CreateMessagePublisher overload
 * chooses the publisher kind and where the channel name comes from: a known service, an explicit
 * messaging configuration, or a bare channel name.
 */
using System;
using TELTATRO.Common.Logging;
using TELTATRO.Common.OtherExtensions;
using TELTATRO.Messaging.AzureServiceBus.ServiceBus;
using TELTATRO.Messaging.Core.ServiceBus;
using TELTATRO.Messaging.Core.ServiceBus.Configuration;

namespace TELTATRO.Messaging.AzureServiceBus.Publisher;

public class AsbPublisherFactory<TMessageBody>
    : IServiceBusPublisherFactory<TMessageBody> where TMessageBody : class
{
    private readonly IServiceBusConfiguration _serviceBusConfiguration;
    private readonly IErrorLogger _errorLogger;
    /// <summary>
    /// Null is passed through unchanged, so each publisher's retry policy falls back to its
    /// 20-minute default.
    /// </summary>
    private readonly TimeSpan? _retryBudget;

    /// <param name="retryBudget">
    ///     Passed through to each publisher -- see
    ///     <see cref="AzureServiceBusRetryPolicy.RetryBudget" />. Null means the policy's
    ///     own default.
    /// </param>
    public AsbPublisherFactory(IServiceBusConfiguration serviceBusConfiguration,
        IErrorLogger errorLogger, TimeSpan? retryBudget = null)
    {
        _serviceBusConfiguration = serviceBusConfiguration;
        _errorLogger = errorLogger;
        _retryBudget = retryBudget;
        // A null logger skips this call entirely. A null configuration logs an empty value instead
        // of throwing, and the publishers reject it later.
        errorLogger?.AddToSystemLog(
            $"{nameof(AsbPublisherFactory<TMessageBody>)}<{typeof(TMessageBody).Name}>: " +
            $"serviceBusConfiguration = {RedactSecrets(serviceBusConfiguration?.ObjectToJson(), serviceBusConfiguration?.ConnectionString)}",
            LogMetaData.None);
    }

    public IMessagePublisher<TMessageBody> CreateMessagePublisher(KnownService knownService,
        bool useRoutingSlipWorkflows)
    {
        // Only these three services get a topic publisher. Every other value gets a queue
        // publisher whose configuration also carries the routing-slip flag; the topic branch
        // ignores that flag.
        switch (knownService)
        {
            case KnownService.Orchestrator:
            case KnownService.N3pAdminWebPortal:
            case KnownService.N3pSecurityToken:
                return new AsbTopicMessagePublisher<TMessageBody>(_serviceBusConfiguration,
                    new KnownServiceTopicMessagingConfiguration(knownService), _errorLogger, _retryBudget);

            default:
            {
                var serviceMessagingConfiguration =
                    new KnownServiceQueueMessagingConfiguration(knownService, useRoutingSlipWorkflows);
                return new AsbQueueMessagePublisher<TMessageBody>(_serviceBusConfiguration,
                    serviceMessagingConfiguration, _errorLogger, _retryBudget);
            }
        }
    }

    public IMessagePublisher<TMessageBody> CreateMessagePublisher(MessagingConfiguration serviceMessagingConfiguration)
    {
        return new AsbQueueMessagePublisher<TMessageBody>(_serviceBusConfiguration,
            serviceMessagingConfiguration,
            _errorLogger, _retryBudget);
    }

    /// <summary>
    /// The name is lower-cased, so "Orders" and "orders" reach the same entity. A null name throws
    /// NullReferenceException here.
    /// </summary>
    public IMessagePublisher<TMessageBody> CreateMessagePublisher(string forChannelName)
    {
        return new AsbQueueMessagePublisher<TMessageBody>(_serviceBusConfiguration,
            forChannelName.ToLower(),
            _errorLogger, _retryBudget);
    }

    /// <summary>
    /// For "SharedAccessKeyName=n;SharedAccessKey=abc=", the second part splits at its first '=',
    /// giving value "abc=", and every "abc=" in the JSON becomes "***". SharedAccessKeyName does
    /// not match because keys are compared whole, ignoring case.
    /// </summary>
    private static string RedactSecrets(string json, string connectionString)
    {
        if (json == null || string.IsNullOrEmpty(connectionString)) return json;

        foreach (var part in connectionString.Split(';'))
        {
            var separator = part.IndexOf('=');
            if (separator < 0) continue;
            var key = part.Substring(0, separator).Trim();
            var value = part.Substring(separator + 1);
            if (value.Length > 0 &&
                (key.Equals("SharedAccessKey", StringComparison.OrdinalIgnoreCase) ||
                 key.Equals("SharedAccessSignature", StringComparison.OrdinalIgnoreCase)))
                json = json.Replace(value, "***");
        }

        return json;
    }
}
