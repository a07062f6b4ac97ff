/*
 * Serializes message bodies to JSON and publishes each one to a durable topic exchange named by
 * the configuration's TopicName. The routing key and AMQP headers come from the message when it
 * implements IProvideMessageProperties, with fixed fallbacks otherwise. No queue is declared or
 * bound here and publishes are not mandatory, so delivery depends on subscribers having bound
 * queues to the exchange with matching patterns. Connections come from a provider that the factory
 * may share, channels are created and disposed per attempt, and retries happen only when an error
 * logger was supplied. The batch and scheduled overloads all end in the single-message overload
 * that takes a cancellation token.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TELTATRO.Common.Logging;
using TELTATRO.Messaging.Core.ServiceBus;
using TELTATRO.Messaging.Core.ServiceBus.Configuration;
using TELTATRO.Messaging.Core.Workflow;
using TELTATRO.Messaging.MTRabbitMQ.Configuration;
using Newtonsoft.Json;
using RabbitMQ.Client;

namespace TELTATRO.Messaging.MTRabbitMQ.Publisher;

/// <summary>
/// Publishes to a RabbitMQ topic exchange (<c>ExchangeType.Topic</c>). AMQP topic routing uses dot-delimited
/// words with * (one word) and # (zero or more words).
/// </summary>
internal class RabbitTopicMessagePublisher<TMessageBody> : IMessagePublisher<TMessageBody>
    where TMessageBody : class
{
    /// <summary>Upper bound on how much of a message body we write to the error log.</summary>
    private const int MaxLogPayloadLength = 4000;
    private const string Ellipsis = "...";

    /// <summary>Used when a message carries no explicit routing key.</summary>
    private const string UnroutableMessageRoutingKey = "unrouted";

    private readonly IRabbitServiceBusConfiguration _rabbitServiceBusConfiguration;
    private readonly IErrorLogger _errorLogger;
    /// <summary>
    /// Null when no error logger was given; each publish is then one attempt.
    /// </summary>
    private readonly IMessageBusRetryPolicy _retryPolicy;
    /// <summary>
    /// Shared with the factory's other publishers when passed in; otherwise built from the
    /// configuration for this publisher alone.
    /// </summary>
    private readonly RabbitConnectionProvider _connectionProvider;
    private readonly CancellationToken _lifetimeToken;

    /// <summary>
    /// With mandatory false the broker discards a message whose routing key matches no bound queue
    /// instead of returning it to the publisher.
    /// </summary>
    private const bool MessageMustBeRoutedToQueue = false;

    public string MessageExchangePublishersChannelName { get; }

    /// <summary>
    /// Requires a non-empty TopicName, which becomes the exchange name; no queue is involved, so
    /// unlike the queue publisher no queue declaration is built.
    /// </summary>
    public RabbitTopicMessagePublisher(
        IRabbitServiceBusConfiguration rabbitServiceBusConfiguration,
        TopicMessagingConfiguration topicMessagingConfiguration,
        IErrorLogger errorLogger,
        TimeSpan? retryBudget = null,
        RabbitConnectionProvider connectionProvider = null,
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
        if (topicMessagingConfiguration == null)
        {
            throw new ArgumentNullException(nameof(topicMessagingConfiguration));
        }
        if (string.IsNullOrEmpty(topicMessagingConfiguration.TopicName))
        {
            throw new ArgumentException("Topic based routing requires a TopicName", nameof(topicMessagingConfiguration));
        }

        _rabbitServiceBusConfiguration = rabbitServiceBusConfiguration;
        _errorLogger = errorLogger;
        // retryBudget is used only through this policy, so it does nothing when errorLogger is
        // null.
        _retryPolicy = errorLogger != null
            ? new ServiceBus.RabbitMqRetryPolicy(errorLogger, retryBudget)
            : null;
        _connectionProvider = connectionProvider
                              ?? new RabbitConnectionProvider(ServiceBus.RabbitConnectionFactory.ForPublisher(rabbitServiceBusConfiguration));
        _lifetimeToken = lifetimeToken;

        MessageExchangePublishersChannelName = topicMessagingConfiguration.TopicName;
    }

    /// <summary>
    /// Uses the publisher's lifetime token as the only cancellation token.
    /// </summary>
    public Task<EnqueueTaskResponse> EnqueueMessage(
        TMessageBody messageBody,
        TypeNameHandling typeNameHandlingOnSerialization = TypeNameHandling.Auto)
    {
        return EnqueueMessage(messageBody, _lifetimeToken, typeNameHandlingOnSerialization);
    }

    /// <summary>
    /// Returns success once the send delegate completes, a failed response when cancellation was
    /// requested on either token, and rethrows any other exception after logging it.
    /// </summary>
    public async Task<EnqueueTaskResponse> EnqueueMessage(
        TMessageBody messageBody,
        CancellationToken cancellationToken,
        TypeNameHandling typeNameHandlingOnSerialization = TypeNameHandling.Auto)
    {
        string serializedMessageBody = null;

        // The linked token lets a shutdown or the caller cancel the send; the source is disposed
        // on return.
        using var linkedTokens = CancellationTokenSource.CreateLinkedTokenSource(_lifetimeToken, cancellationToken);
        var lifetimeAwareToken = linkedTokens.Token;

        try
        {
            // Serialized once, before the retries, as is the routing key just below, so every
            // attempt sends identical text to the same key.
            serializedMessageBody = JsonConvert.SerializeObject(
                messageBody,
                Formatting.Indented,
                new JsonSerializerSettings { TypeNameHandling = typeNameHandlingOnSerialization });

            // The routing key comes from the message the same way the Service Bus layer reads the label.
            var routingKey = RoutingKeyFor(messageBody);

            // Each attempt runs the whole delegate, so the exchange is declared again on every
            // try.
            await SendWithRetryAsync(async token =>
                    {
                        var connection = await _connectionProvider.GetConnectionAsync(token);
                        // A fresh channel per attempt, always disposed in finally, even when
                        // declare or publish throws.
                        var channel = await connection.CreateChannelAsync(cancellationToken: token);
                        try
                        {
                            // Re-declaring with the same name, type and durability has no effect
                            // on an existing exchange; the broker rejects the declaration if an
                            // exchange of that name exists with different settings.
                            await channel.ExchangeDeclareAsync(
                                exchange: MessageExchangePublishersChannelName,
                                type: ExchangeType.Topic,
                                durable: true,
                                autoDelete: false,
                                arguments: null,
                                passive: false,
                                noWait: false,
                                cancellationToken: token);

                            // BasicPropertiesFor runs inside each attempt, so a retried message
                            // gets a new timestamp while its headers come from the same body.
                            await channel.BasicPublishAsync(
                                MessageExchangePublishersChannelName,
                                routingKey,
                                mandatory: MessageMustBeRoutedToQueue,
                                basicProperties: BasicPropertiesFor(messageBody),
                                body: Encoding.UTF8.GetBytes(serializedMessageBody),
                                cancellationToken: token);

                            // An exception from the close fails the attempt like a publish error.
                            await channel.CloseAsync(cancellationToken: token);
                        }
                        finally
                        {
                            await channel.DisposeAsync();
                        }
                    },
                    lifetimeAwareToken);

            // Built for every successful send and returned in the response, but logged only in
            // DebugMode.
            var message =
                $"Sent topic message: {MessageBodyLogText.ForLog(serializedMessageBody)}; {Environment.NewLine}{Environment.NewLine}" +
                $"{_rabbitServiceBusConfiguration.CallingApplicationName}; {Environment.NewLine}" +
                $"To Exchange: {MessageExchangePublishersChannelName}; Routing key: {routingKey}";

            if (_rabbitServiceBusConfiguration.DebugMode)
            {
                _errorLogger?.AddToSystemLog(message, LogMetaData.None);
            }

            return new EnqueueTaskResponse { WasSuccessful = true, Message = message };
        }
        catch (OperationCanceledException ex) when (lifetimeAwareToken.IsCancellationRequested)
        {
            // Only cancellation seen on the linked token lands here; a body that never finished
            // serializing is logged as "<not serialized>".
            return LogCancelledPublishAndReturnFailure(serializedMessageBody == null ? null : MessageBodyLogText.ForLog(serializedMessageBody), ex);
        }
        catch (Exception ex)
        {
            LogFailedPublish(MessageBodyLogText.ForLog(serializedMessageBody), ex);
            // Rethrown unchanged, so callers see the original exception.
            throw;
        }
    }

    public Task<EnqueueTaskResponse> EnqueueMessage(
        IList<TMessageBody> messageBodies,
        TypeNameHandling typeNameHandlingOnSerialization = TypeNameHandling.Auto)
    {
        return EnqueueMessage(messageBodies, _lifetimeToken, typeNameHandlingOnSerialization);
    }

    /// <summary>
    /// Publishes in list order and returns only the last response. A cancelled message yields a
    /// failed response and the loop continues, while an exception stops it with earlier messages
    /// already published. A null or empty list returns success without connecting.
    /// </summary>
    public async Task<EnqueueTaskResponse> EnqueueMessage(
        IList<TMessageBody> messageBodies,
        CancellationToken cancellationToken,
        TypeNameHandling typeNameHandlingOnSerialization = TypeNameHandling.Auto)
    {
        if (messageBodies == null || messageBodies.Count == 0)
        {
            return new EnqueueTaskResponse { WasSuccessful = true, Message = "No messages to send" };
        }

        EnqueueTaskResponse result = null;
        foreach (var messageBody in messageBodies)
        {
            result = await EnqueueMessage(messageBody, cancellationToken, typeNameHandlingOnSerialization);
        }
        return result;
    }

    public async Task<EnqueueTaskResponse> EnqueueMessage(
        TMessageBody messageBody,
        DateTime? scheduledEnqueueTimeUtc,
        TypeNameHandling typeNameHandlingOnSerialization = TypeNameHandling.Auto)
    {
        // RabbitMQ holds no message back for a later time, so the publish waits here until the
        // scheduled time; a shutdown during the wait ends in the cancelled publish response.
        var wait = scheduledEnqueueTimeUtc - DateTime.UtcNow;
        // A null scheduled time gives a null wait, which compares false, so the message is
        // published at once, as it is for a past time.
        if (wait > TimeSpan.Zero)
        {
            // SuppressThrowing lets a cancelled delay fall through to the publish call instead of
            // throwing here.
            await Task.Delay(wait.Value, _lifetimeToken).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        }
        return await EnqueueMessage(messageBody, _lifetimeToken, typeNameHandlingOnSerialization);
    }

    /// <summary>
    /// Routing key comes from the message's <see cref="IProvideMessageProperties.MessageRoutingKey"/>, blank or a
    /// non IProvideMessageProperties message body falls back to <see cref="UnroutableMessageRoutingKey"/> ("unrouted").
    /// </summary>
    internal static string RoutingKeyFor(TMessageBody messageBody)
    {
        // Bodies that do not implement the interface go straight to the fallback key.
        if (messageBody is IProvideMessageProperties provider)
        {
            var routingKey = provider.MessageRoutingKey;
            // "orders.created" is returned unchanged, while null, "" or "   " give "unrouted",
            // which only queues bound with patterns such as "#" or "unrouted" receive.
            if (!string.IsNullOrWhiteSpace(routingKey))
            {
                return routingKey;
            }
        }
        return UnroutableMessageRoutingKey;
    }

    /// <summary>
    /// Builds the outgoing message's basic properties — the caller-supplied <see cref="IProvideMessageProperties"/>
    /// become the AMQP <see cref="IBasicProperties.Headers"/> that subscribers evaluate. Non IProvideMessageProperties
    /// bodies are published with no headers.
    /// </summary>
    internal static BasicProperties BasicPropertiesFor(TMessageBody messageBody)
    {
        // A new instance on each call, so no properties are shared between attempts or messages.
        var basicProperties = new BasicProperties
        {
            Persistent = true,
            Timestamp = new AmqpTimestamp(new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds())
        };

        if (messageBody is IProvideMessageProperties provider)
        {
            // Set only for property providers; a provider with no entries still gets an empty
            // dictionary rather than null headers.
            basicProperties.Headers = new Dictionary<string, object>();
            foreach (var entry in provider.GetMessageProperties())
            {
                // Indexer assignment, so a key repeated by GetMessageProperties keeps its last
                // value instead of throwing.
                basicProperties.Headers[entry.Key] = entry.Value;
            }
        }

        return basicProperties;
    }

    /// <summary>
    /// Without a retry policy the delegate runs once; otherwise the policy decides how many
    /// attempts fit in the retry budget.
    /// </summary>
    private async Task SendWithRetryAsync(Func<CancellationToken, Task> sendAction, CancellationToken cancellationToken)
    {
        if (_retryPolicy == null)
        {
            await sendAction(cancellationToken);
            return;
        }

        await _retryPolicy.ExecuteAsync(sendAction, cancellationToken);
    }

    private void LogFailedPublish(string serializedMessageBody, Exception ex)
    {
        if (_errorLogger == null)
        {
            return;
        }

        var message =
            $"Failed to publish RabbitMQ topic message after retries.{Environment.NewLine}" +
            $"Application: {_rabbitServiceBusConfiguration.CallingApplicationName}{Environment.NewLine}" +
            $"Host: {_rabbitServiceBusConfiguration.RabbitHost}{Environment.NewLine}" +
            $"Exchange (topic): {MessageExchangePublishersChannelName}{Environment.NewLine}" +
            $"Message body:{Environment.NewLine}{Truncate(serializedMessageBody)}";

        // Logged under SYSTEM metadata, with the full exception text as the detail.
        _errorLogger.AddToErrorLog(message, ex.ToString(), LogMetaData.Create("SYSTEM"));
    }

    /// <summary>
    /// Called and long standing pattern: a task is cancelled before the message goes out.
    /// Log the warn message and return an EnqueueTaskResponse explaining.
    /// </summary>
    private EnqueueTaskResponse LogCancelledPublishAndReturnFailure(
        string serializedMessageBody, Exception exception)
    {
        // Logged as a warning naming the topic, host and application.
        _errorLogger?.AddWarningToErrorLog(
            $"Publishing to RabbitMQ topic {MessageExchangePublishersChannelName} on {_rabbitServiceBusConfiguration.RabbitHost} " +
            $"was cancelled; the message was not sent.{Environment.NewLine}" +
            $"Application: {_rabbitServiceBusConfiguration.CallingApplicationName}{Environment.NewLine}" +
            $"Message body:{Environment.NewLine}{Truncate(serializedMessageBody ?? "<not serialized>")}",
            LogMetaData.None);

        return new EnqueueTaskResponse
        {
            WasSuccessful = false,
            Message = "RabbitMQ publish cancelled.",
            Exception = exception
        };
    }

    /// <summary>
    /// Null gives an empty string; bodies longer than MaxLogPayloadLength are cut so that the
    /// result, ellipsis included, is at most that long.
    /// </summary>
    private static string Truncate(string s)
    {
        if (s == null)
        {
            return string.Empty;
        }
        if (s.Length <= MaxLogPayloadLength)
        {
            return s;
        }

        // For a 5000-character body, keep is 4000 - 3 = 3997, so the result is 3997 characters
        // plus "...".
        var keep = MaxLogPayloadLength - Ellipsis.Length;
        // Drops one more character when the cut would split a surrogate pair, leaving 3996
        // characters plus the ellipsis.
        if (char.IsHighSurrogate(s[keep - 1]) && char.IsLowSurrogate(s[keep]))
        {
            keep--;
        }
        return s.Substring(0, keep) + Ellipsis;
    }
}
