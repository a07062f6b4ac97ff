/*
 * Publishes JSON-serialized messages to a named Service Bus queue, either one at a time
 * (optionally scheduled) or as a list. Each enqueue serializes with Newtonsoft.Json using the
 * caller's TypeNameHandling and wraps the UTF-8 bytes through ToServiceBusMessage. It then opens a
 * fresh client from ClientFactory and a sender for the channel, sends through SendWithRetryAsync,
 * closes the sender and disposes the client. A retry policy exists only when an error logger was
 * supplied; without one, each send is attempted once. Cancellation of the lifetime token becomes
 * an unsuccessful response plus a warning, while any other exception is logged with a truncated
 * body and rethrown.
 */
using Azure.Messaging.ServiceBus;
using Azure.Messaging.ServiceBus.Administration;
using TELTATRO.Common.Logging;
using TELTATRO.Messaging.AzureServiceBus.ServiceBus;
using TELTATRO.Messaging.Core;
using TELTATRO.Messaging.Core.ServiceBus;
using TELTATRO.Messaging.Core.ServiceBus.Configuration;
using TELTATRO.Messaging.Core.Workflow;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TELTATRO.Messaging.AzureServiceBus.Publisher;

/// <summary>
/// Keeps no client between calls: every EnqueueMessage builds and disposes its own
/// ServiceBusClient, so the instance holds only configuration, logger, optional retry policy,
/// lifetime token and channel name.
/// </summary>
internal class AsbQueueMessagePublisher<TMessageBody> : IMessagePublisher<TMessageBody>
{
    /// <summary>
    /// Upper bound, in characters, on body text written to error and warning logs; Truncate shows
    /// how a longer body is cut.
    /// </summary>
    private const int MaxLogPayloadLength = 4000;
    private const string Ellipsis = "...";

    private readonly IServiceBusConfiguration _serviceBusConfiguration;
    private readonly IErrorLogger _errorLogger;
    private readonly IMessageBusRetryPolicy? _retryPolicy;
    /// <summary>
    /// Lifetime token handed to every send; only its cancellation is turned into a failure response
    /// instead of an exception.
    /// </summary>
    private readonly CancellationToken _lifetimeToken;

    public string MessageExchangePublishersChannelName { get; }

    /// <summary>
    /// Creates the queue-client factory for a connection string. Seam for tests, which point it at
    /// a fake client to exercise the publish path without a real namespace.
    /// </summary>
    internal Func<string, ServiceBusClient> ClientFactory { get; set; }
        = connectionString => new ServiceBusClient(connectionString);

    /// <summary>
    /// Takes the queue name from the messaging configuration. All checks run before any field is
    /// set, so a null configuration or an empty connection string throws and no partly built
    /// instance is returned.
    /// </summary>
    public AsbQueueMessagePublisher(
        IServiceBusConfiguration serviceBusConfiguration,
        MessagingConfiguration serviceMessagingConfiguration,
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
        _errorLogger = errorLogger;
        // A null retryBudget is passed through unchanged; a null logger means no policy at all,
        // and SendWithRetryAsync then makes a single direct send.
        _retryPolicy = errorLogger == null ? null : new AzureServiceBusRetryPolicy(errorLogger, retryBudget);
        _lifetimeToken = lifetimeToken;
        MessageExchangePublishersChannelName = serviceMessagingConfiguration.MessageExchangePublishersChannelName;
    }

    /// <summary>
    /// Same as the other constructor, but takes the queue name directly, so no messaging
    /// configuration is needed; forChannelName itself is not checked.
    /// </summary>
    public AsbQueueMessagePublisher(
        IServiceBusConfiguration serviceBusConfiguration,
        string forChannelName,
        IErrorLogger? errorLogger,
        TimeSpan? retryBudget = null,
        CancellationToken lifetimeToken = default)
    {
        if (serviceBusConfiguration == null)
            throw new ArgumentNullException(nameof(serviceBusConfiguration));

        if (string.IsNullOrEmpty(serviceBusConfiguration.ConnectionString))
            throw new ArgumentException("ServiceBusConnection has no ConnectionString");

        _serviceBusConfiguration = serviceBusConfiguration;
        _errorLogger = errorLogger;
        _retryPolicy = errorLogger == null ? null : new AzureServiceBusRetryPolicy(errorLogger, retryBudget);
        _lifetimeToken = lifetimeToken;
        MessageExchangePublishersChannelName = forChannelName;
    }

    public async Task<EnqueueTaskResponse> EnqueueMessage(
        TMessageBody messageBody,
        TypeNameHandling typeNameHandlingOnSerialization = TypeNameHandling.Auto)
    {
        // Delegates to the scheduled overload with no schedule time, so ScheduledEnqueueTime is
        // left unset.
        return await EnqueueMessage(messageBody, scheduledEnqueueTimeUtc: null, typeNameHandlingOnSerialization: typeNameHandlingOnSerialization);
    }

    /// <summary>
    /// Serializes the bodies in input order and sends the whole list in one SendMessagesAsync call,
    /// so all of them share one retry sequence. A null list throws inside the try, is logged with
    /// an empty body text when a logger exists, and is rethrown.
    /// </summary>
    public async Task<EnqueueTaskResponse> EnqueueMessage(IList<TMessageBody> messageBodies, TypeNameHandling typeNameHandlingOnSerialization = TypeNameHandling.Auto)
    {
        // Serialized outside the try so the cancellation/failure paths can still log the message bodies.
        var serializedBodies = new List<string>();

        try
        {
            ServiceBusSender queueClient;
            var allMessages = new List<ServiceBusMessage>();

            foreach (var messageBody in messageBodies)
            {
                string serialized = JsonConvert.SerializeObject(messageBody, Formatting.Indented,
                    new JsonSerializerSettings { TypeNameHandling = typeNameHandlingOnSerialization });
                serializedBodies.Add(serialized);
                // Batch messages get no schedule time, so a saga body's id is built with a null
                // scheduled time.
                allMessages.Add(ToServiceBusMessage(messageBody, serialized));
            }

            if (_serviceBusConfiguration.DebugMode)
            {
                _errorLogger?.AddToSystemLog($"Sending {allMessages.Count} to queue '{MessageExchangePublishersChannelName}'", LogMetaData.None);
            }

            //Connection to Service Bus
            var client = ClientFactory(_serviceBusConfiguration.ConnectionString);
            // Leaving the block disposes the client, also when the send throws; the sender is
            // closed explicitly only after a successful send.
            await using (client.ConfigureAwait(false))
            {
                // The sender is closed below with CancellationToken.None, so a lifetime token
                // cancelled after the send cannot cut the close short.
                queueClient = client.CreateSender(MessageExchangePublishersChannelName);
                //Queue the task with retry policy
                await SendWithRetryAsync(ct => queueClient.SendMessagesAsync(allMessages, ct), _lifetimeToken);

                //Closes the connection to the queue.
                await queueClient.CloseAsync(CancellationToken.None);

                // Keeps only the connection-string part starting with "Endpoint". For example,
                // "Endpoint=...;SharedAccessKeyName=...;SharedAccessKey=..." yields
                // "Endpoint=...", so the text names the namespace without the key.
                string? asbEndPoint = _serviceBusConfiguration.ConnectionString.Split(';').SingleOrDefault(x => x.StartsWith("Endpoint"));
                string sbMessage = $"Sent {allMessages.Count} queue messages via {asbEndPoint} to Channel: {MessageExchangePublishersChannelName}";

                // The success text is always returned in the response but written to the system
                // log only in debug mode.
                if (_serviceBusConfiguration.DebugMode)
                {
                    _errorLogger?.AddToSystemLog(sbMessage, LogMetaData.None);
                }

                return new EnqueueTaskResponse { WasSuccessful = true, Message = sbMessage };
            }
        }
        catch (OperationCanceledException oce) when (_lifetimeToken.IsCancellationRequested)
        {
            // Reached only when the lifetime token itself is cancelled; an
            // OperationCanceledException from any other source falls to the general catch below.
            // Bodies are joined with a "---" line between each pair.
            return LogCancelledPublishAndReturnFailure(string.Join(Environment.NewLine + "---" + Environment.NewLine, serializedBodies.Select(MessageBodyLogText.ForLog)), oce);
        }
        catch (Exception e)
        {
            // Logs only the bodies serialized before the failure, so a failure partway through
            // serialization shows just the earlier ones; then rethrows the original exception.
            LogFailedPublish(string.Join(Environment.NewLine + "---" + Environment.NewLine, serializedBodies.Select(MessageBodyLogText.ForLog)), e);
            throw;
        }
    }

    /// <summary>
    /// Sends one message, optionally scheduled. Serialization, debug logging, send and close happen
    /// in that order, and the returned text includes the log form of the body.
    /// </summary>
    public async Task<EnqueueTaskResponse> EnqueueMessage(TMessageBody messageBody, DateTime? scheduledEnqueueTimeUtc, TypeNameHandling typeNameHandlingOnSerialization = TypeNameHandling.Auto)
    {
        // Serialized outside the try so the cancellation/failure paths can still log the message body.
        string? serializedMessageBody = null;

        try
        {
            serializedMessageBody = JsonConvert.SerializeObject(messageBody, Formatting.Indented,
                new JsonSerializerSettings { TypeNameHandling = typeNameHandlingOnSerialization });

            // The schedule time is passed as given, so a saga body's id is built from it before
            // the Kind is changed below.
            ServiceBusMessage encodedMessageBody = ToServiceBusMessage(messageBody, serializedMessageBody, scheduledEnqueueTimeUtc);

            if (scheduledEnqueueTimeUtc.HasValue)
            {
                // SpecifyKind relabels the value as UTC without converting it: a Local 10:00 stays
                // 10:00 and is then treated as 10:00 UTC.
                encodedMessageBody.ScheduledEnqueueTime = DateTime.SpecifyKind(scheduledEnqueueTimeUtc.Value, DateTimeKind.Utc);
            }

            if (_serviceBusConfiguration.DebugMode)
            {
                _errorLogger?.AddToSystemLog($"Sending message to queue '{MessageExchangePublishersChannelName}':  {MessageBodyLogText.ForLog(serializedMessageBody)}", LogMetaData.None);
            }


            //Connection to Service Bus
            var client = ClientFactory(_serviceBusConfiguration.ConnectionString);
            await using (client.ConfigureAwait(false))
            {
                var queueClient = client.CreateSender(MessageExchangePublishersChannelName);
                //Queue the task with retry policy
                await SendWithRetryAsync(ct => queueClient.SendMessageAsync(encodedMessageBody, ct), _lifetimeToken);

                //Closes the connection to the queue.
                await queueClient.CloseAsync(CancellationToken.None);

                // Same Endpoint-only extraction as in the list overload, so no key reaches the
                // success text.
                string? asbEndPoint = _serviceBusConfiguration.ConnectionString.Split(';').SingleOrDefault(x => x.StartsWith("Endpoint"));
                string sbMessage = $"Sent queue message: {MessageBodyLogText.ForLog(serializedMessageBody)}; {Environment.NewLine}{Environment.NewLine}{asbEndPoint}; {Environment.NewLine}To Channel: {MessageExchangePublishersChannelName}";

                if (_serviceBusConfiguration.DebugMode)
                {
                    _errorLogger?.AddToSystemLog(sbMessage, LogMetaData.None);
                }

                return new EnqueueTaskResponse { WasSuccessful = true, Message = sbMessage };
            }


        }
        catch (OperationCanceledException oce) when (_lifetimeToken.IsCancellationRequested)
        {
            // Null is passed when the body was never serialized, and the warning then shows "<not
            // serialized>" in its place.
            return LogCancelledPublishAndReturnFailure(serializedMessageBody == null ? null : MessageBodyLogText.ForLog(serializedMessageBody), oce);
        }
        catch (Exception e)
        {
            // Writes the body through MessageBodyLogText.ForLog and Truncate, then rethrows so the
            // caller still sees the serialization or send error.
            LogFailedPublish(MessageBodyLogText.ForLog(serializedMessageBody), e);
            throw;
        }
    }

    /// <summary>
    /// Wraps the serialized body in a Service Bus message and, when the body is a saga,
    /// stamps the message id produced by <see cref="SagaMessageID"/>.
    /// Internal so tests assert the id without driving an actual send.
    /// </summary>
    internal static ServiceBusMessage ToServiceBusMessage(
        TMessageBody messageBody,
        string serializedMessageBody,
        DateTime? scheduledEnqueueTimeUtc = null)
    {
        // The message payload is the UTF-8 bytes of the JSON text; non-saga bodies leave MessageId
        // untouched.
        var message = new ServiceBusMessage(Encoding.UTF8.GetBytes(serializedMessageBody));

        if (messageBody is Saga saga)
        {
            // The id comes from SagaMessageID.For with the saga and the schedule time, which is
            // null for list sends.
            message.MessageId = SagaMessageID.For(saga, scheduledEnqueueTimeUtc);
        }

        return message;
    }

    /// <summary>
    /// Without a policy the action runs once, directly, with the lifetime token; otherwise the
    /// action and the token are handed to the policy's ExecuteAsync.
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
    /// Does nothing without a logger. Otherwise it writes the endpoint part, queue name and
    /// truncated body as an error, together with the exception's full ToString text.
    /// </summary>
    private void LogFailedPublish(string serializedMessageBody, Exception ex)
    {
        if (_errorLogger == null)
        {
            return;
        }

        string? endPoint = _serviceBusConfiguration.ConnectionString.Split(';').SingleOrDefault(x => x.StartsWith("Endpoint"));
        string message = $"Failed to publish queue message after retries.{Environment.NewLine}Endpoint: {endPoint}" +
            $"{Environment.NewLine}Channel (queue): {MessageExchangePublishersChannelName}" +
            $"{Environment.NewLine}Message body:{Environment.NewLine}{Truncate(serializedMessageBody)}";

        _errorLogger.AddToErrorLog(message, ex.ToString(), LogMetaData.Create("SYSTEM"));
    }

    /// <summary>
    /// Records that the publish was cancelled (a normal shutdown event, not a broker failure) and
    /// surfaces it as an unsuccessful response. The message was not delivered and will not be.
    /// </summary>
    private EnqueueTaskResponse LogCancelledPublishAndReturnFailure(string? serializedMessageBody, Exception exception)
    {
        // Logged as a warning only when a logger exists; the returned response carries the
        // exception, so callers see it without a throw.
        _errorLogger?.AddWarningToErrorLog(
            $"Publishing to the Service Bus queue {MessageExchangePublishersChannelName} was cancelled; the message was not sent." +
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
    /// Caps log bodies at MaxLogPayloadLength characters including the ellipsis, and turns null
    /// into an empty string. With 4000 and a 3-character ellipsis, cut is 3997. If s[3996] and
    /// s[3997] form a surrogate pair, cut drops to 3996 so the pair stays whole, giving 3996 + 3 =
    /// 3999 characters.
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
