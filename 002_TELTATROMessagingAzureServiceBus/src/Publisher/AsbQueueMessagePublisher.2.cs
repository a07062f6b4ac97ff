/*
 * Serializes message bodies to indented JSON with the caller's type-name handling and wraps the
 * UTF-8 bytes in ServiceBusMessage objects. It then sends them to one queue, either as a single
 * body, an optionally scheduled single body, or a list sent in one call. Every send opens a fresh
 * ServiceBusClient and sender from the stored connection string, runs the send through
 * SendWithRetryAsync, and disposes the client when the method ends. On success it returns a
 * response carrying a summary text. On any exception it logs the endpoint, queue and truncated
 * payload via LogFailedPublish and rethrows.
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

internal class AsbQueueMessagePublisher<TMessageBody> : IMessagePublisher<TMessageBody>
{
    /// <summary>
    ///     Longest length of message body that gets included in an error log,
    ///     so one oversized (or pathological) payload can't dominate the log.
    /// </summary>
    private const int MaxLogPayloadLength = 4000;

    /// <summary>
    /// Its length is subtracted from MaxLogPayloadLength, so the cut text plus the ellipsis stays
    /// at 4000 characters.
    /// </summary>
    private const string Ellipsis = "...";
    private readonly IErrorLogger _errorLogger;
    /// <summary>
    /// Null when no error logger is given, because AzureServiceBusRetryPolicy rejects a null
    /// logger; each send is then attempted once.
    /// </summary>
    private readonly IMessageBusRetryPolicy _retryPolicy;

    private readonly IServiceBusConfiguration _serviceBusConfiguration;

    /// <summary>
    /// A null bus configuration, an empty connection string or a null messaging configuration fails
    /// here rather than at the first send.
    /// </summary>
    public AsbQueueMessagePublisher(IServiceBusConfiguration serviceBusConfiguration,
        MessagingConfiguration serviceMessagingConfiguration, IErrorLogger errorLogger,
        TimeSpan? retryBudget = null)
    {
        if (serviceBusConfiguration == null) throw new ArgumentNullException(nameof(serviceBusConfiguration));
        if (string.IsNullOrEmpty(serviceBusConfiguration.ConnectionString))
            throw new ArgumentException("ServiceBusConnection has no ConnectionString");

        if (serviceMessagingConfiguration == null) throw new ArgumentNullException(nameof(serviceMessagingConfiguration));

        _serviceBusConfiguration = serviceBusConfiguration;
        _errorLogger = errorLogger;
        _retryPolicy = errorLogger != null
            ? new AzureServiceBusRetryPolicy(errorLogger, retryBudget)
            : null;
        MessageExchangePublishersChannelName = serviceMessagingConfiguration.MessageExchangePublishersChannelName;
    }

    /// <summary>
    /// Uses the channel name exactly as given; the factory lower-cases it before calling.
    /// </summary>
    public AsbQueueMessagePublisher(IServiceBusConfiguration serviceBusConfiguration, string forChannelName,
        IErrorLogger errorLogger, TimeSpan? retryBudget = null)
    {
        if (serviceBusConfiguration == null) throw new ArgumentNullException(nameof(serviceBusConfiguration));
        if (string.IsNullOrEmpty(serviceBusConfiguration.ConnectionString))
            throw new ArgumentException("ServiceBusConnection has no ConnectionString");

        _serviceBusConfiguration = serviceBusConfiguration;
        _errorLogger = errorLogger;
        _retryPolicy = errorLogger != null
            ? new AzureServiceBusRetryPolicy(errorLogger, retryBudget)
            : null;
        MessageExchangePublishersChannelName = forChannelName;
    }

    public string MessageExchangePublishersChannelName { get; }

    /// <summary>
    ///     Sends a message to the queue with retries.
    /// </summary>
    /// <param name="messageBody">Message Body</param>
    /// <param name="typeNameHandlingOnSerialization">What underlying .Net Typing to use on objects during JSON serialization</param>
    /// <returns>Communications Queue Message Publish Task</returns>
    public async Task<EnqueueTaskResponse> EnqueueMessage(TMessageBody messageBody,
        TypeNameHandling typeNameHandlingOnSerialization = TypeNameHandling.All)
    {
        // Passing null as the schedule makes the message go out immediately.
        return await EnqueueMessage(messageBody, null, typeNameHandlingOnSerialization);
    }

    /// <summary>
    ///     Sends a Message onwards to the queue.
    /// </summary>
    public async Task<EnqueueTaskResponse> EnqueueMessage(
        IList<TMessageBody> messageBodies,
        TypeNameHandling typeNameHandlingOnSerialization = TypeNameHandling.All)
    {
        // Kept outside the try so the catch can log every body serialized before the failure,
        // joined by "---" lines. If the third body fails to serialize, the first two are logged.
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

            if (_serviceBusConfiguration.DebugMode)
                _errorLogger?.AddToSystemLog($"Sending {allMessages.Count} to queue '{MessageExchangePublishersChannelName}'",
                    LogMetaData.None);

            // The client is disposed whether the method returns or throws; CloseAsync is reached
            // only after a successful send.
            await using var client = new ServiceBusClient(_serviceBusConfiguration.ConnectionString);
            var queueClient = client.CreateSender(MessageExchangePublishersChannelName);
            // The lambda is re-invoked on each retry, resending the same list as one batch. Only
            // transient ServiceBusException or TimeoutException failures are retried; anything
            // else propagates at once.
            await SendWithRetryAsync(() => queueClient.SendMessagesAsync(allMessages));
            await queueClient.CloseAsync();

            // Picks the single connection-string segment beginning with Endpoint, key included, or
            // null when there is none. It is used only in log text.
            var endpoint = _serviceBusConfiguration.ConnectionString
                .Split(';')
                .SingleOrDefault(x => x.StartsWith("Endpoint"));
            var msg =
                $"Sent {allMessages.Count} queue messages via {endpoint} to Channel: {MessageExchangePublishersChannelName}";
            if (_serviceBusConfiguration.DebugMode)
                _errorLogger?.AddToSystemLog(msg,
                    LogMetaData.None);

            return new EnqueueTaskResponse { WasSuccessful = true, Message = msg };
        }
        catch (Exception ex)
        {
            LogFailedPublish(string.Join(Environment.NewLine + "---" + Environment.NewLine, serializedBodies), ex);
            throw;
        }
    }

    /// <summary>
    ///     Sends a message to the queue with retries.
    /// </summary>
    /// <param name="messageBody">Message Body</param>
    /// <param name="scheduledEnqueueTimeUtc">Schedule this message to arrive at/after this time.</param>
    /// <param name="typeNameHandlingOnSerialization">What underlying .Net Typing to use on objects during JSON serialization</param>
    /// <returns>Communications Queue Message Publish Task</returns>
    public async Task<EnqueueTaskResponse> EnqueueMessage(TMessageBody messageBody, DateTime? scheduledEnqueueTimeUtc,
        TypeNameHandling typeNameHandlingOnSerialization = TypeNameHandling.All)
    {
        // Declared before the try so the catch can tell a serialization failure (still null) from
        // a send failure and log the body when it exists.
        string serializedMessageBody = null;
        try
        {
            serializedMessageBody = Newtonsoft.Json.JsonConvert.SerializeObject(messageBody, Newtonsoft.Json.Formatting.Indented,
                new JsonSerializerSettings { TypeNameHandling = typeNameHandlingOnSerialization });

            // In the scheduling step below, SpecifyKind only relabels the value as UTC without
            // converting it, so a local 10:00 is scheduled for 10:00 UTC.
            var encodedMessageBody = new ServiceBusMessage(Encoding.UTF8.GetBytes(serializedMessageBody));

            // if we have provided a date/time then generate a scheduled delivery return task to communications bus.
            if (scheduledEnqueueTimeUtc.HasValue)
                encodedMessageBody.ScheduledEnqueueTime =
                    DateTime.SpecifyKind(scheduledEnqueueTimeUtc.Value, DateTimeKind.Utc);

            // In debug mode the full serialized body is written to the system log before sending,
            // and the success text below embeds it too.
            if (_serviceBusConfiguration.DebugMode)
                _errorLogger?.AddToSystemLog($"Sending message to queue '{MessageExchangePublishersChannelName}':  {serializedMessageBody}",
                    LogMetaData.None);

            await using var client = new ServiceBusClient(_serviceBusConfiguration.ConnectionString);
            var queueClient = client.CreateSender(MessageExchangePublishersChannelName);
            await SendWithRetryAsync(() => queueClient.SendMessageAsync(encodedMessageBody));
            await queueClient.CloseAsync();

            var endpoint = _serviceBusConfiguration.ConnectionString
                .Split(';')
                .SingleOrDefault(x => x.StartsWith("Endpoint"));
            var msg =
                $"Sent queue message: {serializedMessageBody}; {Environment.NewLine}{Environment.NewLine}{endpoint}; {Environment.NewLine}To Channel: {MessageExchangePublishersChannelName}";
            if (_serviceBusConfiguration.DebugMode)
                _errorLogger?.AddToSystemLog(msg,
                    LogMetaData.None);
            return new EnqueueTaskResponse { WasSuccessful = true, Message = msg };
        }
        catch (Exception ex)
        {
            // Callers see the original exception after logging; a response is only ever returned
            // with WasSuccessful true.
            LogFailedPublish(serializedMessageBody ?? "<serialization failed>", ex);
            throw;
        }
    }

    /// <summary>
    /// Runs the send once when there is no policy. With a policy, the default 20-minute budget
    /// gives waits of 2, 4, 8 … 128 s, then 240 s each, reaching 1200 s at the 11th retry.
    /// </summary>
    private async Task SendWithRetryAsync(Func<Task> sendAction)
    {
        if (_retryPolicy == null)
            await sendAction();
        else
            await _retryPolicy.ExecuteAsync(sendAction);
    }

    /// <summary>
    /// Does nothing without an error logger. Otherwise it records endpoint, queue and truncated
    /// body as the error text, with the exception's full ToString as detail.
    /// </summary>
    private void LogFailedPublish(string serializedMessageBody, Exception ex)
    {
        if (_errorLogger == null) return;

        var endpoint = _serviceBusConfiguration.ConnectionString
            .Split(';')
            .SingleOrDefault(x => x.StartsWith("Endpoint"));

        var message = $"Failed to publish queue message after retries.{Environment.NewLine}" +
                      $"Endpoint: {endpoint}{Environment.NewLine}" +
                      $"Channel (queue): {MessageExchangePublishersChannelName}{Environment.NewLine}" +
                      $"Message body:{Environment.NewLine}{Truncate(serializedMessageBody)}";

        _errorLogger.AddToErrorLog(
            message,
            ex.ToString(),
            LogMetaData.Create("SYSTEM"));
    }

    /// <summary>
    /// Null becomes empty, and strings up to 4000 characters pass unchanged. Longer ones keep the
    /// first 3997 characters plus "...", or 3996 when indexes 3996 and 3997 form a surrogate pair,
    /// giving 3999 in total.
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
