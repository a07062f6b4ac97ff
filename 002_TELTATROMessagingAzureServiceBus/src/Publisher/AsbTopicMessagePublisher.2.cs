/*
 * Publishes JSON-serialized message bodies to one Service Bus topic, mirroring the queue publisher
 * but with no debug-mode logging. Each EnqueueMessage overload serializes with the caller's
 * type-name handling and opens a new ServiceBusClient and sender on the configured topic. It then
 * sends through SendWithRetryAsync and returns a success response. Any exception is logged with
 * the truncated payload by LogFailedPublish and rethrown. The single-body overload routes through
 * the scheduled one with no schedule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Azure.Messaging.ServiceBus;
using TELTATRO.Common.Logging;
using TELTATRO.Messaging.AzureServiceBus.ServiceBus;
using TELTATRO.Messaging.Core.ServiceBus;
using TELTATRO.Messaging.Core.ServiceBus.Configuration;
using TELTATRO.Messaging.Core.Workflow;
using Newtonsoft.Json;

namespace TELTATRO.Messaging.AzureServiceBus.Publisher;

internal class AsbTopicMessagePublisher<TMessageBody> : IMessagePublisher<TMessageBody>
{
    /// <summary>
    ///     Longest length of message body that gets included in an error log,
    ///     so one oversized (or pathological) payload can't dominate the log.
    /// </summary>
    private const int MaxLogPayloadLength = 4000;

    /// <summary>
    /// Its three characters come out of the 4000-character budget, so a truncated payload keeps
    /// 3997 characters of text.
    /// </summary>
    private const string Ellipsis = "...";

    private readonly IErrorLogger _errorLogger;

    /// <summary>
    /// Stays null when no error logger is supplied, since AzureServiceBusRetryPolicy throws on a
    /// null logger; sends are then tried once.
    /// </summary>
    private readonly IMessageBusRetryPolicy _retryPolicy;

    private readonly IServiceBusConfiguration _serviceBusConfiguration;
    /// <summary>
    /// Used only to name the channel in success messages. It is the same configuration whose
    /// channel name is copied to MessageExchangePublishersChannelName.
    /// </summary>
    private readonly TopicMessagingConfiguration _serviceMessagingConfiguration;

    /// <summary>
    /// Rejects a null bus configuration, an empty connection string or a null topic configuration,
    /// so later sends read them without checks. The retry budget only matters when a logger is
    /// given.
    /// </summary>
    public AsbTopicMessagePublisher(IServiceBusConfiguration serviceBusConfiguration,
        TopicMessagingConfiguration serviceMessagingConfiguration, IErrorLogger errorLogger,
        TimeSpan? retryBudget = null)
    {
        if (serviceBusConfiguration == null) throw new ArgumentNullException(nameof(serviceBusConfiguration));
        if (string.IsNullOrEmpty(serviceBusConfiguration.ConnectionString))
            throw new ArgumentException("ServiceBusConnection has no ConnectionString");
        if (serviceMessagingConfiguration == null) throw new ArgumentNullException(nameof(serviceMessagingConfiguration));

        _serviceBusConfiguration = serviceBusConfiguration;
        _serviceMessagingConfiguration = serviceMessagingConfiguration;
        _errorLogger = errorLogger;
        _retryPolicy = errorLogger != null
            ? new AzureServiceBusRetryPolicy(errorLogger, retryBudget)
            : null;
        MessageExchangePublishersChannelName = serviceMessagingConfiguration.MessageExchangePublishersChannelName;
    }

    public string MessageExchangePublishersChannelName { get; }

    /// <summary>
    ///     Sends a message to the topic with retries.
    /// </summary>
    /// <param name="messageBody">Message Body</param>
    /// <param name="typeNameHandlingOnSerialization">What underlying .Net Typing to use on objects during JSON serialization</param>
    /// <returns>Communications Queue Message Publish Task</returns>
    public async Task<EnqueueTaskResponse> EnqueueMessage(TMessageBody messageBody,
        TypeNameHandling typeNameHandlingOnSerialization = TypeNameHandling.All)
    {
        // A null schedule makes the inner overload skip ScheduledEnqueueTime, so the message is
        // available immediately.
        return await EnqueueMessage(messageBody, null, typeNameHandlingOnSerialization);
    }

    /// <summary>
    ///     Sends a Message onwards to the topic.
    /// </summary>
    public async Task<EnqueueTaskResponse> EnqueueMessage(
        IList<TMessageBody> messageBodies,
        TypeNameHandling typeNameHandlingOnSerialization = TypeNameHandling.All)
    {
        // Filled as each body is serialized and read by the catch. A failed send logs all bodies,
        // while a failure serializing the second body logs just the first.
        var serializedBodies = new List<string>();
        try
        {
            var allMessages = new List<ServiceBusMessage>();
            foreach (var m in messageBodies)
            {
                var serializedMessageBody = JsonConvert.SerializeObject(m, Formatting.Indented,
                    new JsonSerializerSettings
                    {
                        TypeNameHandling = typeNameHandlingOnSerialization
                    });
                serializedBodies.Add(serializedMessageBody);

                var encodedMessageBody = new ServiceBusMessage(Encoding.UTF8.GetBytes(serializedMessageBody));
                allMessages.Add(encodedMessageBody);
            }

            // A new client per call; await using disposes it even when the send throws, in which
            // case CloseAsync is skipped.
            await using var client = new ServiceBusClient(_serviceBusConfiguration.ConnectionString);
            var topicClient = client.CreateSender(MessageExchangePublishersChannelName);
            // All messages go in one SendMessagesAsync call, so each retry resends the whole list.
            // Waits double from 2 s and are capped at 240 s, plus up to a second of jitter.
            await SendWithRetryAsync(() => topicClient.SendMessagesAsync(allMessages));
            await topicClient.CloseAsync();

            // Takes the one segment starting with Endpoint, key and all, or null if absent; it is
            // used only in the returned text.
            var endpoint = _serviceBusConfiguration.ConnectionString
                .Split(';')
                .SingleOrDefault(x => x.StartsWith("Endpoint"));
            var msg =
                $"Sent {allMessages.Count} topic messages via {endpoint} to Channel: {_serviceMessagingConfiguration.MessageExchangePublishersChannelName}";
            return new EnqueueTaskResponse { WasSuccessful = true, Message = msg };
        }
        catch (Exception ex)
        {
            LogFailedPublish(string.Join(Environment.NewLine + "---" + Environment.NewLine, serializedBodies), ex);
            throw;
        }
    }

    /// <summary>
    ///     Sends a message to the topic with retries.
    /// </summary>
    /// <param name="messageBody">Message Body</param>
    /// <param name="scheduledEnqueueTimeUtc">Schedule this message to arrive at/after this time.</param>
    /// <param name="typeNameHandlingOnSerialization">What underlying .Net Typing to use on objects during JSON serialization</param>
    /// <returns>Communications Queue Message Publish Task</returns>
    public async Task<EnqueueTaskResponse> EnqueueMessage(TMessageBody messageBody, DateTime? scheduledEnqueueTimeUtc,
        TypeNameHandling typeNameHandlingOnSerialization = TypeNameHandling.All)
    {
        // If this is still null in the catch, serialization threw, and the log shows
        // "<serialization failed>" instead of a body.
        string serializedMessageBody = null;
        try
        {
            serializedMessageBody = Newtonsoft.Json.JsonConvert.SerializeObject(messageBody, Newtonsoft.Json.Formatting.Indented,
                new JsonSerializerSettings { TypeNameHandling = typeNameHandlingOnSerialization });

            // The schedule below is marked UTC without conversion, so an unspecified-kind 09:30 is
            // sent as 09:30 UTC whatever the local zone.
            var encodedMessageBody = new ServiceBusMessage(Encoding.UTF8.GetBytes(serializedMessageBody));

            // if we have provided a date/time then generate a scheduled delivery return task to communications bus.
            if (scheduledEnqueueTimeUtc.HasValue)
                encodedMessageBody.ScheduledEnqueueTime =
                    DateTime.SpecifyKind(scheduledEnqueueTimeUtc.Value, DateTimeKind.Utc);

            await using var client = new ServiceBusClient(_serviceBusConfiguration.ConnectionString);
            var topicClient = client.CreateSender(MessageExchangePublishersChannelName);
            await SendWithRetryAsync(() => topicClient.SendMessageAsync(encodedMessageBody));
            await topicClient.CloseAsync();

            var endpoint = _serviceBusConfiguration.ConnectionString
                .Split(';')
                .SingleOrDefault(x => x.StartsWith("Endpoint"));
            var msg =
                $"Sent topic message: {serializedMessageBody}; {Environment.NewLine}{Environment.NewLine}{endpoint}; {Environment.NewLine}To Channel: {_serviceMessagingConfiguration.MessageExchangePublishersChannelName}";
            // The success text includes the full body but is only returned here, not written to
            // any log.
            return new EnqueueTaskResponse { WasSuccessful = true, Message = msg };
        }
        catch (Exception ex)
        {
            LogFailedPublish(serializedMessageBody ?? "<serialization failed>", ex);
            throw;
        }
    }

    /// <summary>
    /// Without a policy the send runs once and any exception goes straight to the caller's catch.
    /// With one, non-transient ServiceBusException and other exception types are still not retried.
    /// </summary>
    private async Task SendWithRetryAsync(Func<Task> sendAction)
    {
        if (_retryPolicy == null)
            await sendAction();
        else
            await _retryPolicy.ExecuteAsync(sendAction);
    }

    /// <summary>
    /// Does nothing without a logger. Otherwise the error entry carries endpoint, topic name and
    /// the body cut to 4000 characters, with the full exception text as detail, tagged SYSTEM.
    /// </summary>
    private void LogFailedPublish(string serializedMessageBody, Exception ex)
    {
        if (_errorLogger == null) return;

        var endpoint = _serviceBusConfiguration.ConnectionString
            .Split(';')
            .SingleOrDefault(x => x.StartsWith("Endpoint"));

        var message = $"Failed to publish topic message after retries.{Environment.NewLine}" +
                      $"Endpoint: {endpoint}{Environment.NewLine}" +
                      $"Channel (topic): {MessageExchangePublishersChannelName}{Environment.NewLine}" +
                      $"Message body:{Environment.NewLine}{Truncate(serializedMessageBody)}";

        _errorLogger.AddToErrorLog(
            message,
            ex.ToString(),
            LogMetaData.Create("SYSTEM"));
    }

    /// <summary>
    /// With more than 4000 characters, the result is the first 3997 plus "...". If that cut would
    /// separate a high surrogate at index 3996 from its low surrogate, one fewer character is kept.
    /// </summary>
    private static string Truncate(string s)
    {
        if (s == null) return string.Empty;
        if (s.Length <= MaxLogPayloadLength) return s;

        // Walk the cut point back one if it would split a surrogate pair.
        var cutPoint = MaxLogPayloadLength - Ellipsis.Length;
        if (char.IsHighSurrogate(s[cutPoint - 1]) && char.IsLowSurrogate(s[cutPoint])) cutPoint--;

        return s.Substring(0, cutPoint) + Ellipsis;
    }
}
