/*
 * Serializes message bodies to JSON and publishes each one to a named RabbitMQ queue. On every
 * attempt it declares a durable direct exchange named after the calling application, ensures the
 * queue exists and binds it with the queue name as routing key, then publishes to that exchange
 * with that key. Connections come from a provider that the factory may share, while channels are
 * created and disposed per attempt, and attempts repeat only when an error logger was supplied.
 * The batch and scheduled overloads all end in the single-message overload that takes a
 * cancellation token, which returns a failed response on cancellation and logs and rethrows any
 * other failure.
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
/// Publishes to a named RabbitMQ queue through the default exchange.
/// </summary>
internal class RabbitQueueMessagePublisher<TMessageBody> : IMessagePublisher<TMessageBody>
    where TMessageBody : class
{
    /// <summary>Upper bound on how much of a message body we write to the error log.</summary>
    private const int MaxLogPayloadLength = 4000;
    private const string Ellipsis = "...";

    private readonly IRabbitServiceBusConfiguration _rabbitServiceBusConfiguration;
    private readonly IErrorLogger _errorLogger;
    /// <summary>
    /// Null when no error logger was given; each publish is then a single attempt with no retries.
    /// </summary>
    private readonly IMessageBusRetryPolicy _retryPolicy;
    /// <summary>
    /// Either passed in by the factory, so its publishers share pooled connections, or built by the
    /// constructor from this publisher's configuration.
    /// </summary>
    private readonly RabbitConnectionProvider _connectionProvider;
    /// <summary>
    /// Built once from the configuration; its EnsureQueue runs on every send attempt.
    /// </summary>
    private readonly ServiceBus.RabbitQueueDeclaration _queueDeclaration;
    private readonly CancellationToken _lifetimeToken;

    public string MessageExchangePublishersChannelName { get; }

    /// <summary>
    /// The configuration and host checks run before any field is set, while the queue name check
    /// runs last, after the retry policy, connection provider and queue declaration have been
    /// created.
    /// </summary>
    public RabbitQueueMessagePublisher(
        IRabbitServiceBusConfiguration rabbitServiceBusConfiguration,
        MessagingConfiguration serviceMessagingConfiguration,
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

        _rabbitServiceBusConfiguration = rabbitServiceBusConfiguration;
        _errorLogger = errorLogger;
        // retryBudget reaches only the retry policy, so it has no effect when errorLogger is null.
        _retryPolicy = errorLogger != null
            ? new ServiceBus.RabbitMqRetryPolicy(errorLogger, retryBudget)
            : null;
        // When connectionProvider is null this publisher gets a provider of its own, built with
        // the same publisher connection factory the factory uses.
        _connectionProvider = connectionProvider
                              ?? new RabbitConnectionProvider(ServiceBus.RabbitConnectionFactory.ForPublisher(rabbitServiceBusConfiguration));
        _queueDeclaration = ServiceBus.RabbitQueueDeclaration.For(rabbitServiceBusConfiguration);
        _lifetimeToken = lifetimeToken;

        MessageExchangePublishersChannelName = serviceMessagingConfiguration.MessageExchangePublishersChannelName;
        // A null or empty channel name from the configuration is rejected here, with the property
        // name as the parameter name.
        if (string.IsNullOrEmpty(MessageExchangePublishersChannelName))
        {
            throw new ArgumentNullException(nameof(MessageExchangePublishersChannelName));
        }
    }

    /// <summary>
    /// Takes the channel name as given: it is checked before anything is assigned but not
    /// lower-cased here, so callers other than the factory must pass the exact queue name.
    /// </summary>
    public RabbitQueueMessagePublisher(
        IRabbitServiceBusConfiguration rabbitServiceBusConfiguration,
        string forChannelName,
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
        if (string.IsNullOrEmpty(forChannelName))
        {
            throw new ArgumentNullException(nameof(forChannelName));
        }

        _rabbitServiceBusConfiguration = rabbitServiceBusConfiguration;
        _errorLogger = errorLogger;
        _retryPolicy = errorLogger != null
            ? new ServiceBus.RabbitMqRetryPolicy(errorLogger, retryBudget)
            : null;
        _connectionProvider = connectionProvider
                              ?? new RabbitConnectionProvider(ServiceBus.RabbitConnectionFactory.ForPublisher(rabbitServiceBusConfiguration));
        _queueDeclaration = ServiceBus.RabbitQueueDeclaration.For(rabbitServiceBusConfiguration);
        _lifetimeToken = lifetimeToken;

        MessageExchangePublishersChannelName = forChannelName;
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
    /// Returns a successful response once the send delegate completes, and a failed response
    /// carrying the exception when cancellation was requested on either token. Any other exception
    /// is logged and rethrown.
    /// </summary>
    public async Task<EnqueueTaskResponse> EnqueueMessage(
        TMessageBody messageBody,
        CancellationToken cancellationToken,
        TypeNameHandling typeNameHandlingOnSerialization = TypeNameHandling.Auto)
    {
        string serializedMessageBody = null;

        // Linking lets either a shutdown through the lifetime token or the caller's token cancel
        // the send; the linked source is disposed when the method returns.
        using var linkedTokens = CancellationTokenSource.CreateLinkedTokenSource(_lifetimeToken, cancellationToken);
        var lifetimeAwareToken = linkedTokens.Token;

        try
        {
            // Serialized once, before any attempt, so retries resend identical text; a
            // serialization error reaches the general catch with no attempt made.
            serializedMessageBody = JsonConvert.SerializeObject(
                messageBody,
                Formatting.Indented,
                new JsonSerializerSettings { TypeNameHandling = typeNameHandlingOnSerialization });

            // Each attempt uses a pooled connection but a fresh channel, correctly-configured.
            await SendWithRetryAsync(async token =>
                    {
                        var connection = await _connectionProvider.GetConnectionAsync(token);
                        // A new channel per attempt, disposed in finally, so a failed attempt
                        // leaves no broken channel for the next one.
                        var channel = await connection.CreateChannelAsync(cancellationToken: token);
                        try
                        {
                            // Backstop exchange for this application service.
                            await channel.ExchangeDeclareAsync(
                                exchange: _rabbitServiceBusConfiguration.CallingApplicationName,
                                type: ExchangeType.Direct,
                                durable: true,
                                autoDelete: false,
                                arguments: null,
                                passive: false,
                                noWait: false,
                                cancellationToken: token);

                            // EnsureQueue may return a different channel from the one it was
                            // given, so the variable is reassigned, and the bind, publish, close
                            // and final dispose all act on the returned channel.
                            channel = await _queueDeclaration.EnsureQueue(
                                connection,
                                channel,
                                MessageExchangePublishersChannelName,
                                token);

                            // Backstop binding between this Application agent and its queue.
                            await channel.QueueBindAsync(
                                MessageExchangePublishersChannelName,
                                _rabbitServiceBusConfiguration.CallingApplicationName,
                                MessageExchangePublishersChannelName,
                                cancellationToken: token);

                            // Encoded inside the delegate, so each attempt re-encodes the same
                            // serialized text.
                            var body = Encoding.UTF8.GetBytes(serializedMessageBody);
                            // Persistent marks the message for storage in durable queues; the
                            // timestamp is whole Unix seconds taken at this attempt, so a retried
                            // message carries the retry's time.
                            var basicProperties = new BasicProperties
                            {
                                Persistent = true,
                                Timestamp = new AmqpTimestamp(new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds())
                            };

                            // Goes to the application's exchange with the queue name as routing
                            // key, which matches the binding just made; with mandatory false the
                            // broker returns nothing if no queue matches.
                            await channel.BasicPublishAsync(
                                _rabbitServiceBusConfiguration.CallingApplicationName,
                                MessageExchangePublishersChannelName,
                                mandatory: false,
                                basicProperties: basicProperties,
                                body: body,
                                cancellationToken: token);

                            // An exception from the close fails the attempt the same way a publish
                            // error does.
                            await channel.CloseAsync(cancellationToken: token);
                        }
                        finally
                        {
                            await channel.DisposeAsync();
                        }
                    },
                    lifetimeAwareToken);

            // Built for every successful send and returned in the response, but written to the
            // system log only in DebugMode.
            var message =
                $"Sent queue message: {MessageBodyLogText.ForLog(serializedMessageBody)}; {Environment.NewLine}{Environment.NewLine}" +
                $"{_rabbitServiceBusConfiguration.CallingApplicationName}; {Environment.NewLine}" +
                $"To Channel: {MessageExchangePublishersChannelName}";

            if (_rabbitServiceBusConfiguration.DebugMode)
            {
                _errorLogger?.AddToSystemLog(message, LogMetaData.None);
            }

            return new EnqueueTaskResponse { WasSuccessful = true, Message = message };
        }
        catch (OperationCanceledException ex) when (lifetimeAwareToken.IsCancellationRequested)
        {
            // Only cancellation seen on the linked token lands here. When serialization never
            // finished the helper logs "<not serialized>"; an OperationCanceledException with
            // neither token cancelled falls to the general catch and is rethrown.
            return LogCancelledPublishAndReturnFailure(serializedMessageBody == null ? null : MessageBodyLogText.ForLog(serializedMessageBody), ex);
        }
        catch (Exception ex)
        {
            LogFailedPublish(MessageBodyLogText.ForLog(serializedMessageBody), ex);
            // Rethrown unchanged after logging, so callers see the original exception and stack
            // trace.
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
    /// Sends one message at a time in list order and returns only the last response. A cancelled
    /// message yields a failed response and the loop moves on to the next one, while an exception
    /// stops the loop with earlier messages already sent. A null or empty list returns success
    /// without connecting.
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

    /// <summary>
    /// Only the lifetime token applies; this overload takes no caller token.
    /// </summary>
    public async Task<EnqueueTaskResponse> EnqueueMessage(
        TMessageBody messageBody,
        DateTime? scheduledEnqueueTimeUtc,
        TypeNameHandling typeNameHandlingOnSerialization = TypeNameHandling.Auto)
    {
        // RabbitMQ holds no message back for a later time, so the publish waits here until the
        // scheduled time; a shutdown during the wait ends in the cancelled publish response.
        var wait = scheduledEnqueueTimeUtc - DateTime.UtcNow;
        // A null scheduled time gives a null wait, which compares false, so the message goes out
        // at once, as it does for a time already past; a time 30 seconds ahead waits about 30
        // seconds first.
        if (wait > TimeSpan.Zero)
        {
            // SuppressThrowing stops a cancelled delay from throwing here, so control always
            // reaches the publish call.
            await Task.Delay(wait.Value, _lifetimeToken).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        }
        return await EnqueueMessage(messageBody, _lifetimeToken, typeNameHandlingOnSerialization);
    }

    /// <summary>
    /// Without a retry policy the delegate runs once with the given token; otherwise the policy
    /// decides how many attempts are made within the retry budget.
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
            $"Failed to publish RabbitMQ message after retries.{Environment.NewLine}" +
            $"Application: {_rabbitServiceBusConfiguration.CallingApplicationName}{Environment.NewLine}" +
            $"Host: {_rabbitServiceBusConfiguration.RabbitHost}{Environment.NewLine}" +
            $"Channel (queue): {MessageExchangePublishersChannelName}{Environment.NewLine}" +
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
        // Logged as a warning rather than an error, naming the queue, host and application.
        _errorLogger?.AddWarningToErrorLog(
            $"Publishing to RabbitMQ queue {MessageExchangePublishersChannelName} on {_rabbitServiceBusConfiguration.RabbitHost} " +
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
    /// Null becomes an empty string; longer bodies are capped at MaxLogPayloadLength characters,
    /// ellipsis included.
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

        // For a 5000-character body, keep is 4000 - 3 = 3997, giving 3997 characters plus "..."
        // for exactly 4000.
        var keep = MaxLogPayloadLength - Ellipsis.Length;
        // If the cut would fall between the halves of a surrogate pair (index 3996 high, 3997
        // low), one more character is dropped so the pair stays whole, giving 3999 characters in
        // all.
        if (char.IsHighSurrogate(s[keep - 1]) && char.IsLowSurrogate(s[keep]))
        {
            keep--;
        }
        return s.Substring(0, keep) + Ellipsis;
    }
}
