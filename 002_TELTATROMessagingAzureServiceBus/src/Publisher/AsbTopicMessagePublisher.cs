/*
 * Publishes JSON-serialized messages to a Service Bus topic, either singly (optionally scheduled)
 * or as a list. It follows the same sequence as the queue publisher: serialize, wrap, send with
 * retry, close the sender, dispose the client. ToServiceBusMessage here also copies properties
 * from bodies implementing IProvideMessageProperties into ApplicationProperties, alongside the
 * saga message id. A retry policy exists only when a logger is given. Lifetime-token cancellation
 * returns an unsuccessful response with a warning; other failures are logged with a truncated body
 * and rethrown, and success texts are only returned, never logged.
 */
using Azure.Messaging.ServiceBus;
using TELTATRO.Common.Logging;
using TELTATRO.Messaging.AzureServiceBus.ServiceBus;
using TELTATRO.Messaging.Core;
using Newtonsoft.Json;
using System;
using System.Linq;
using TELTATRO.Messaging.Core.ServiceBus;
using TELTATRO.Messaging.Core.ServiceBus.Configuration;
using TELTATRO.Messaging.Core.Workflow;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TELTATRO.Messaging.AzureServiceBus.Publisher;

/// <summary>
/// Creates a new client per enqueue call; the instance holds configuration, logger, optional retry
/// policy, lifetime token and channel name.
/// </summary>
internal class AsbTopicMessagePublisher<TMessageBody> : IMessagePublisher<TMessageBody>
{
    private const int MaxLogPayloadLength = 4000;
    private const string Ellipsis = "...";

    private readonly IServiceBusConfiguration _serviceBusConfiguration;
    /// <summary>
    /// Kept after construction because the success texts read the channel name from it.
    /// </summary>
    private readonly TopicMessagingConfiguration _serviceMessagingConfiguration;
    private readonly IErrorLogger _errorLogger;
    private readonly IMessageBusRetryPolicy? _retryPolicy;
    /// <summary>
    /// Lifetime token passed to every send; only its cancellation becomes a failure response rather
    /// than an exception.
    /// </summary>
    private readonly CancellationToken _lifetimeToken;

    public string MessageExchangePublishersChannelName { get; }

    /// <summary>
    /// Creates the topic-client factory for a connection string. Seam for tests, which point it at
    /// a fake client to exercise the publish path without a real namespace.
    /// </summary>
    internal Func<string, ServiceBusClient> ClientFactory { get; set; }
        = connectionString => new ServiceBusClient(connectionString);

    /// <summary>
    /// Every argument check runs before any field is set, so a null configuration or an empty
    /// connection string throws; the topic name comes from the topic configuration.
    /// </summary>
    public AsbTopicMessagePublisher(
        IServiceBusConfiguration serviceBusConfiguration,
        TopicMessagingConfiguration serviceMessagingConfiguration,
        IErrorLogger? errorLogger,
        TimeSpan? retryBudget = null,
        CancellationToken lifetimeToken = default)
    {
        if (serviceBusConfiguration == null)
            throw new ArgumentNullException(nameof(serviceBusConfiguration));

        if (string.IsNullOrEmpty(serviceBusConfiguration.ConnectionString))
            throw new ArgumentException("ServiceBusConnection has no ConnectionString");

        if (serviceMessagingConfiguration == null)
            throw new ArgumentNullException(nameof(serviceMessagingConfiguration));

        _serviceBusConfiguration = serviceBusConfiguration;
        _serviceMessagingConfiguration = serviceMessagingConfiguration;
        _errorLogger = errorLogger;
        // A null logger means no policy, so each send is tried once; retryBudget, even when null,
        // goes to the policy unchanged.
        _retryPolicy = errorLogger == null ? null : new AzureServiceBusRetryPolicy(errorLogger, retryBudget);
        _lifetimeToken = lifetimeToken;
        MessageExchangePublishersChannelName = serviceMessagingConfiguration.MessageExchangePublishersChannelName;
    }
    public async Task<EnqueueTaskResponse> EnqueueMessage(
        TMessageBody messageBody,
        TypeNameHandling typeNameHandlingOnSerialization = TypeNameHandling.Auto)
    {
        // Delegates to the scheduled overload with no schedule time, so ScheduledEnqueueTime stays
        // unset.
        return await EnqueueMessage(messageBody, scheduledEnqueueTimeUtc: null, typeNameHandlingOnSerialization: typeNameHandlingOnSerialization);
    }

    /// <summary>
    /// Serializes the bodies in order and sends them in one SendMessagesAsync call sharing one
    /// retry sequence. A null list throws inside the try and is logged, when a logger exists, with
    /// an empty body text before being rethrown.
    /// </summary>
    public async Task<EnqueueTaskResponse> EnqueueMessage(IList<TMessageBody> messageBodies, TypeNameHandling typeNameHandlingOnSerialization = TypeNameHandling.Auto)
    {
        // Serialized outside the try so the cancellation/failure paths can still log the message bodies.
        var serializedBodies = new List<string>();

        try
        {
            ServiceBusSender topicClient;
            var allMessages = new List<ServiceBusMessage>();

            foreach (var messageBody in messageBodies)
            {
                string serialized = JsonConvert.SerializeObject(messageBody, Formatting.Indented,
                    new JsonSerializerSettings { TypeNameHandling = typeNameHandlingOnSerialization });
                serializedBodies.Add(serialized);
                // No schedule time is given for list sends, but each body's own properties and
                // saga id are still applied.
                allMessages.Add(ToServiceBusMessage(messageBody, serialized));
            }

            //Connection to Service Bus
            var client = ClientFactory(_serviceBusConfiguration.ConnectionString);
            // Leaving the block disposes the client, also when the send throws; the sender is
            // closed explicitly only after success.
            await using (client.ConfigureAwait(false))
            {
                // Closed below with CancellationToken.None, so a lifetime token cancelled after
                // the send does not interrupt the close.
                topicClient = client.CreateSender(MessageExchangePublishersChannelName);
                //Queue the task with retry policy
                await SendWithRetryAsync(ct => topicClient.SendMessagesAsync(allMessages, ct), _lifetimeToken);

                //Closes the connection to the topic.
                await topicClient.CloseAsync(CancellationToken.None);

                // Only the part starting with "Endpoint" is kept, e.g.
                // "Endpoint=...;SharedAccessKey=..." yields "Endpoint=...", so no key appears in
                // the returned text.
                string? asbEndPoint = _serviceBusConfiguration.ConnectionString.Split(';').SingleOrDefault(x => x.StartsWith("Endpoint"));
                string sbMessage = $"Sent {allMessages.Count} topic messages via {asbEndPoint} to Channel: {_serviceMessagingConfiguration.MessageExchangePublishersChannelName}";

                return new EnqueueTaskResponse { WasSuccessful = true, Message = sbMessage };
            }


        }
        catch (OperationCanceledException oce) when (_lifetimeToken.IsCancellationRequested)
        {
            // Only the lifetime token's cancellation lands here; other OperationCanceledExceptions
            // go to the general catch. Bodies are joined with "---" lines.
            return LogCancelledPublishAndReturnFailure(string.Join(Environment.NewLine + "---" + Environment.NewLine, serializedBodies.Select(MessageBodyLogText.ForLog)), oce);
        }
        catch (Exception e)
        {
            // Logs the bodies serialized before the failure, then rethrows the original exception.
            LogFailedPublish(string.Join(Environment.NewLine + "---" + Environment.NewLine, serializedBodies.Select(MessageBodyLogText.ForLog)), e);
            throw;
        }
    }


    /// <summary>
    /// Sends one message, optionally scheduled; the returned text contains the log form of the
    /// body, the endpoint part and the topic name.
    /// </summary>
    public async Task<EnqueueTaskResponse> EnqueueMessage(TMessageBody messageBody, DateTime? scheduledEnqueueTimeUtc, TypeNameHandling typeNameHandlingOnSerialization = TypeNameHandling.Auto)
    {
        // Serialized outside the try so the cancellation/failure paths can still log the message body.
        string? serializedMessageBody = null;

        try
        {
            serializedMessageBody = JsonConvert.SerializeObject(messageBody, Formatting.Indented,
                new JsonSerializerSettings { TypeNameHandling = typeNameHandlingOnSerialization });

            // The schedule time reaches ToServiceBusMessage unchanged, so a saga body's id is
            // built from it.
            ServiceBusMessage encodedMessageBody = ToServiceBusMessage(messageBody, serializedMessageBody, scheduledEnqueueTimeUtc);

            if (scheduledEnqueueTimeUtc.HasValue)
            {
                // SpecifyKind only relabels: a Local 10:00 becomes 10:00 UTC, with no conversion.
                encodedMessageBody.ScheduledEnqueueTime = DateTime.SpecifyKind(scheduledEnqueueTimeUtc.Value, DateTimeKind.Utc);
            }
            //Connection to Service Bus
            var client = ClientFactory(_serviceBusConfiguration.ConnectionString);
            await using (client.ConfigureAwait(false))
            {
                var topicClient = client.CreateSender(MessageExchangePublishersChannelName);
                //Queue the task with retry policy
                await SendWithRetryAsync(ct => topicClient.SendMessageAsync(encodedMessageBody, ct), _lifetimeToken);

                //Closes the connection to the topic.
                await topicClient.CloseAsync(CancellationToken.None);

                // Endpoint-only extraction again, keeping keys out of the success text.
                string? asbEndPoint = _serviceBusConfiguration.ConnectionString.Split(';').SingleOrDefault(x => x.StartsWith("Endpoint"));
                string sbMessage = $"Sent topic message: {MessageBodyLogText.ForLog(serializedMessageBody)}; {Environment.NewLine}{Environment.NewLine}{asbEndPoint}; {Environment.NewLine}To Channel: {_serviceMessagingConfiguration.MessageExchangePublishersChannelName}";

                return new EnqueueTaskResponse { WasSuccessful = true, Message = sbMessage };
            }


        }
        catch (OperationCanceledException oce) when (_lifetimeToken.IsCancellationRequested)
        {
            // A null body means serialization never completed, and the warning shows "<not
            // serialized>" instead.
            return LogCancelledPublishAndReturnFailure(serializedMessageBody == null ? null : MessageBodyLogText.ForLog(serializedMessageBody), oce);
        }
        catch (Exception e)
        {
            // Logs the body through MessageBodyLogText.ForLog and Truncate, then rethrows so the
            // caller sees the error.
            LogFailedPublish(MessageBodyLogText.ForLog(serializedMessageBody), e);
            throw;
        }
    }

    /// <summary>
    /// Wraps the serialized body in a Service Bus message, stamping the body's
    /// <see cref="IProvideMessageProperties"/> as custom <see cref="ServiceBusMessage.ApplicationProperties"/>
    /// and, when the body is a saga, the message id produced by <see cref="SagaMessageID"/>.
    /// Internal so tests assert the id and extension properties without driving an actual send.
    /// </summary>
    internal static ServiceBusMessage ToServiceBusMessage(
        TMessageBody messageBody,
        string serializedMessageBody,
        DateTime? scheduledEnqueueTimeUtc = null)
    {
        // The payload is the UTF-8 bytes of the JSON; the saga id and provider properties are
        // added on top.
        var message = new ServiceBusMessage(Encoding.UTF8.GetBytes(serializedMessageBody));

        if (messageBody is Saga saga)
        {
            // Id from SagaMessageID.For with the saga and schedule time, which is null for list
            // sends.
            message.MessageId = SagaMessageID.For(saga, scheduledEnqueueTimeUtc);
        }

        // Optional interface; bodies that don't implement it are unaffected.
        if (messageBody is IProvideMessageProperties provider)
        {
            // Each pair is written through the indexer, so a repeated key overwrites the earlier
            // value and the last one wins.
            foreach (var property in provider.GetMessageProperties())
                message.ApplicationProperties[property.Key] = property.Value;
        }

        return message;
    }

    /// <summary>
    /// Without a policy the action runs once with the lifetime token; otherwise the action and
    /// token go to the policy's ExecuteAsync.
    /// </summary>
    private async Task SendWithRetryAsync(Func<CancellationToken, Task> sendAction, CancellationToken cancellationToken)
    {
        if (_retryPolicy == null)
        {
            await sendAction(cancellationToken).ConfigureAwait(false);
            return;
        }

        await _retryPolicy.ExecuteAsync(sendAction, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Skipped without a logger; otherwise writes the endpoint part, topic name and truncated body
    /// as an error with the exception's full text.
    /// </summary>
    private void LogFailedPublish(string serializedMessageBody, Exception ex)
    {
        if (_errorLogger == null)
        {
            return;
        }

        string? endPoint = _serviceBusConfiguration.ConnectionString.Split(';').SingleOrDefault(x => x.StartsWith("Endpoint"));
        string message = $"Failed to publish topic message after retries.{Environment.NewLine}Endpoint: {endPoint}" +
            $"{Environment.NewLine}Channel (topic): {MessageExchangePublishersChannelName}" +
            $"{Environment.NewLine}Message body:{Environment.NewLine}{Truncate(serializedMessageBody)}";

        _errorLogger.AddToErrorLog(message, ex.ToString(), LogMetaData.Create("SYSTEM"));
    }

    /// <summary>
    /// Records that the publish was cancelled (a normal shutdown event, not a broker failure) and
    /// surfaces it as an unsuccessful response. The message was not delivered and will not be.
    /// </summary>
    private EnqueueTaskResponse LogCancelledPublishAndReturnFailure(string? serializedMessageBody, Exception exception)
    {
        // Warning only when a logger exists; the response still carries the exception so callers
        // can inspect it.
        _errorLogger?.AddWarningToErrorLog(
            $"Publishing to the Service Bus topic {MessageExchangePublishersChannelName} was cancelled; the message was not sent." +
            $"{Environment.NewLine}Message body:{Environment.NewLine}{Truncate(serializedMessageBody ?? "<not serialized>")}",
            LogMetaData.None);

        return new EnqueueTaskResponse
        {
            WasSuccessful = false,
            Message = "Service Bus publish cancelled.",
            Exception = exception
        };
    }

    /// <summary>
    /// Caps log bodies at 4000 characters including the ellipsis: cut starts at 3997 and drops to
    /// 3996 when s[3996] and s[3997] form a surrogate pair, giving 3999 characters. Null becomes an
    /// empty string.
    /// </summary>
    private static string Truncate(string? s)
    {
        if (s == null)
            return string.Empty;
        if (s.Length <= MaxLogPayloadLength)
            return s;
        var cut = MaxLogPayloadLength - Ellipsis.Length;
        if (char.IsHighSurrogate(s[cut - 1]) && char.IsLowSurrogate(s[cut]))
            cut--;
        return s[..cut] + Ellipsis;
    }
}
