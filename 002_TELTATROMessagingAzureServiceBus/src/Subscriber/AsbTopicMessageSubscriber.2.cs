/*
 * Receives messages for one subscription on a Service Bus topic and passes each, deserialized, to
 * a single registered handler. The constructor makes sure the subscription exists; RegisterHandler
 * then builds the client and processor, and StartProcessing, StopProcessing and Close control it.
 * Because a subscription created here deletes itself after five idle minutes, the error callback
 * watches for a missing entity and, on a background task, closes the processor, recreates the
 * subscription and starts a new processor with the token passed to StartProcessing.
 */
using System.Text;
using Azure.Messaging.ServiceBus;
using Azure.Messaging.ServiceBus.Administration;
using TELTATRO.Common;
using TELTATRO.Common.Logging;
using TELTATRO.Messaging.Core.ServiceBus;
using TELTATRO.Messaging.Core.ServiceBus.Configuration;

namespace TELTATRO.Messaging.AzureServiceBus.Subscriber;

internal class AsbTopicMessageSubscriber<TMessageBody> : IMessageSubscriber<TMessageBody>
    where TMessageBody : class
{
    private readonly IServiceBusConfiguration _configuration;
    private readonly IErrorLogger  _errorLogger;

    private readonly HashSet<long> _skip = new();

    private Func<IIncomingMessage<TMessageBody>, Task> _handler;

    private ServiceBusClient _client;

    private ServiceBusProcessor _processor;

    /// <summary>
    /// 0 when idle and 1 while a subscription restart is running; it is changed only through
    /// Interlocked so concurrent error callbacks agree on which one starts the restart.
    /// </summary>
    private int _recovering;

    internal AsbTopicMessageSubscriber(IServiceBusConfiguration configuration,
        TopicMessagingConfiguration      knownServiceMessagingConfiguration, IErrorLogger errorLogger)
    {
        if (string.IsNullOrEmpty(knownServiceMessagingConfiguration.TopicName))
            throw new ArgumentException(
                $"Topic based routing requires TopicName / {nameof(KnownServiceTopicMessagingConfiguration.SessionRoutingIdentifier)} in order to route back to subscribers", nameof(KnownServiceTopicMessagingConfiguration.TopicName));

        _configuration = configuration;
        _errorLogger   = errorLogger;
        _topicName     = knownServiceMessagingConfiguration.TopicName;
        // The subscription name and MessageExchangeSubscribersChannelName hold the same value,
        // which is the name passed to the administration and processor calls.
        SubscriptionName = knownServiceMessagingConfiguration.MessageExchangeSubscribersChannelName;
        MessageExchangeSubscribersChannelName = knownServiceMessagingConfiguration.MessageExchangeSubscribersChannelName;

        // Runs synchronously in the constructor, so creating the subscriber blocks on network
        // calls and throws if the subscription cannot be checked or created.
        CreateTopicSubscriptionIfNotExist();
    }

    /// <summary>
    /// Static in a generic class, so one lock is shared by all instances with the same
    /// TMessageBody, serializing their check-then-create within this process.
    /// </summary>
    private static object _lockObject = new();

    private void CreateTopicSubscriptionIfNotExist()
    {
        lock (_lockObject)
        {
            var client = new ServiceBusAdministrationClient(_configuration.ConnectionString);
            // Only a missing subscription is created; an existing one keeps whatever idle and
            // time-to-live settings it already has.
            if (!client.SubscriptionExistsAsync(_topicName, MessageExchangeSubscribersChannelName).Result)
                client.CreateSubscriptionAsync(new CreateSubscriptionOptions(_topicName, MessageExchangeSubscribersChannelName)
                {
                    AutoDeleteOnIdle          = TimeSpan.FromMinutes(5),
                    DefaultMessageTimeToLive = TimeSpan.FromHours(4)
                    
                }).Wait();
        }
    }

    /// <summary>
    ///     this method can only be called once
    /// </summary>
    /// <exception cref="Exception"></exception>
    /// <exception cref="NullReferenceException"></exception>
    public void RegisterHandler(Func<IIncomingMessage<TMessageBody>, Task> handler)
    {
        if (_handler != null)
            throw new Exception("Cannot register another handler.");

        if (_configuration == null)
            throw new NullReferenceException(nameof(IServiceBusConfiguration));


        _handler = handler;
        InitializeServiceBusProcessor();
    }

    /// <summary>
    /// Creates a new client and processor each time it runs and replaces the fields; the recovery
    /// path relies on this after Close has disposed the old pair.
    /// </summary>
    private void InitializeServiceBusProcessor()
    {
        _client = new ServiceBusClient(_configuration.ConnectionString);


        // Same options as the queue subscriber: completion is left to MessageHandler, a
        // MaxConcurrentCalls of 0 becomes 1, and an unset MaxAutoRenewDuration becomes five
        // minutes.
        _processor = _client.CreateProcessor(_topicName, MessageExchangeSubscribersChannelName, new ServiceBusProcessorOptions
        {
            MaxConcurrentCalls = _configuration.MaxConcurrentCalls == 0 ? 1 : _configuration.MaxConcurrentCalls,
            AutoCompleteMessages = false,
            MaxAutoLockRenewalDuration = _configuration.MaxAutoRenewDuration == default
                ? TimeSpan.FromMinutes(5)
                : _configuration.MaxAutoRenewDuration,
            ReceiveMode = _configuration.UsePeekAndLock
                ? ServiceBusReceiveMode.PeekLock
                : ServiceBusReceiveMode.ReceiveAndDelete
        });

        _processor.ProcessMessageAsync += MessageHandler;
        _processor.ProcessErrorAsync   += ExceptionHandler;
    }

    public async Task StartProcessing(CancellationToken cancellationToken)
    {
        if (_processor == null)
            throw new Exception("ServiceBusProcessor is not set.  Did you call RegisterHandler()?");

        // Kept so a processor rebuilt after the subscription disappears starts under the same
        // cancellation token.
        _externalCancellationToken = cancellationToken;
        await _processor.StartProcessingAsync(cancellationToken);

        _errorLogger?.AddToSystemLog("Processor for subscription '" + MessageExchangeSubscribersChannelName + "' started.");
    }

    public async Task StopProcessing(CancellationToken cancellationToken)
    {
        if (_processor == null)
            throw new Exception("ServiceBusProcessor is not set.  Did you call RegisterHandler()?");

        await _processor.StopProcessingAsync(cancellationToken);
    }

    public async Task Close()
    {
        // Errors while stopping or disposing are logged and swallowed, so recovery can go on to
        // recreate the subscription even if the old processor fails to close.
        try {
            // Does nothing if RegisterHandler never ran.
            if (_processor != null)
            {
                await _processor.StopProcessingAsync();
                _processor.ProcessMessageAsync -= MessageHandler;
                _processor.ProcessErrorAsync   -= ExceptionHandler;
                await _processor.DisposeAsync();
                await _client.DisposeAsync();
            }

            
        }
        catch (Exception ex)
        {
            _errorLogger?.AddToSystemLog($"Exception while disposing processor: {ex.Message}");
        }
        
    }

    private readonly string _topicName;
    public string SubscriptionName { get; }
    public string MessageExchangeSubscribersChannelName { get; }

    private async Task MessageHandler(ProcessMessageEventArgs messageEventArgs)
    {
        var sequenceNumber = messageEventArgs?.Message?.SequenceNumber;
        if (sequenceNumber == null)
            throw new Exception("Could not determine sequence number");

        // Sequence numbers in _skip return before deserialization, so the handler never runs for
        // them and they are not completed.
        if (_skip.Contains(sequenceNumber.Value))
        {
            _errorLogger.AddToSystemLog($"Skipping message number {sequenceNumber.Value}");
            return;
        }

        _errorLogger.AddToSystemLog($"Received message number {sequenceNumber} for processing");


        // Deserialized outside the try: a bad body throws to the processor without being
        // dead-lettered.
        var incomingMessage = new AsbIncomingMessage<TMessageBody>(messageEventArgs.Message);

        try
        {
            await _handler(incomingMessage);

            // In ReceiveAndDelete mode the message was removed on receipt, so only PeekLock
            // completes or dead-letters.
            if (_configuration.UsePeekAndLock)
            {
                await messageEventArgs.CompleteMessageAsync(messageEventArgs.Message);
                _errorLogger.AddToSystemLog(
                    $"Completed message number {sequenceNumber}.  UsePeekAndLock=true");
            }
        }
        catch (Exception e)
        {
            if (_configuration.UsePeekAndLock)
            {
                _errorLogger.AddToErrorLog(e,
                    $"Error on message '{messageEventArgs.Message.Subject}', CorrelationID: {messageEventArgs.Message.CorrelationId} - Deadlettering message");
                await messageEventArgs.DeadLetterMessageAsync(incomingMessage.Message, e.Message, e.ToString());
            }
            else
            {
                _errorLogger.AddToErrorLog(e,
                    $"Error on message '{messageEventArgs.Message.Subject}', CorrelationID: {messageEventArgs.Message.CorrelationId} - WARNING: message could not be deadlettered because PeekLock is configured as false");
            }

            // Rethrowing lets the processor report the failure to ExceptionHandler as well.
            throw;
        }
    }

    private CancellationToken _externalCancellationToken = CancellationToken.None;

    private async Task ExceptionHandler(ProcessErrorEventArgs exceptionReceivedEventArgs)
    {
        var ex = exceptionReceivedEventArgs.Exception;
        var context = exceptionReceivedEventArgs;

        // Only a MessagingEntityNotFound failure, as raised when the subscription no longer
        // exists, triggers a restart; that branch returns at once, with no delay, no error log and
        // no rethrow.
        if (ex is ServiceBusException sbException &&
            sbException.Reason == ServiceBusFailureReason.MessagingEntityNotFound)
        {
            // One restart at a time: the same error reported again while it runs comes from the
            // processor it replaces.
            if (Interlocked.Exchange(ref _recovering, 1) == 1)
                return;

            _errorLogger?.AddToSystemLog($"Subscription '{MessageExchangeSubscribersChannelName}' was deleted (likely due to AutoDeleteOnIdle). Scheduling restart...");

            // The restart runs on its own task, which is not awaited. It resets _recovering in
            // finally, so a later deletion can trigger another restart even if this one failed.
            _ = Task.Run(async () =>
            {
                try
                {
                    // Close stops and disposes the old processor and client before a new pair
                    // replaces them.
                    await Close();
                    CreateTopicSubscriptionIfNotExist();
                    _errorLogger?.AddToSystemLog($"Subscription '{MessageExchangeSubscribersChannelName}' recreated successfully.");

                    InitializeServiceBusProcessor();
                    await _processor.StartProcessingAsync(_externalCancellationToken);
                    _errorLogger?.AddToSystemLog($"Processor restarted successfully after subscription recreation.");
                }
                catch (Exception restartEx)
                {
                    _errorLogger?.AddToErrorLog(restartEx, $"Failed to restart processor for subscription '{MessageExchangeSubscribersChannelName}'");
                }
                finally
                {
                    Interlocked.Exchange(ref _recovering, 0);
                }
            });

            return; 
        }

        // Any other error waits one second, is logged with the entity path and namespace, and is
        // rethrown wrapping the original exception.
        await Task.Delay(1000);

        var errorMessageBuilder = new StringBuilder()
            .AppendLine($"AzureServiceBus Message handler encountered an exception {ex}")
            .AppendLine($"- Entity Path: {context.EntityPath}")
            .AppendLine($"- Namespace: {context.FullyQualifiedNamespace}");

        var errorMessage = errorMessageBuilder.ToString();
        _errorLogger?.AddToErrorLog(new Exception(errorMessage));

        throw new Exception(errorMessage, ex);
    }


}
