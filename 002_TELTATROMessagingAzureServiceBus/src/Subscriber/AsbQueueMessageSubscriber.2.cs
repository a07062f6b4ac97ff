/*
 * Pulls messages from one Service Bus queue and hands each one, deserialized, to a single
 * caller-supplied handler. RegisterHandler must run first: it builds the client and processor and
 * wires the message and error callbacks, after which StartProcessing, StopProcessing and Close
 * drive that processor. In PeekLock mode a message is completed only after the handler succeeds
 * and dead-lettered when it throws; in ReceiveAndDelete mode the broker has already removed it, so
 * failures are only logged.
 */
using System.Text;
using Azure.Messaging.ServiceBus;
using TELTATRO.Common.Logging;
using TELTATRO.Messaging.Core.ServiceBus;
using TELTATRO.Messaging.Core.ServiceBus.Configuration;

namespace TELTATRO.Messaging.AzureServiceBus.Subscriber;


/// <summary>
///     This subscriber pulls from the queue named by MessageExchangeSubscribersChannelName.
///     If the queue has not yet been defined in ServiceBus, you will have to setup the queue
///     using Azure Portal or another tool
/// </summary>
internal class AsbQueueMessageSubscriber<TMessageBody> : IMessageSubscriber<TMessageBody>
    where TMessageBody : class
{
    private readonly IServiceBusConfiguration _configuration;
    private readonly IErrorLogger             _errorLogger;

    /// <summary>
    /// Messages whose sequence number is in this set return from MessageHandler before
    /// deserialization, so the handler never sees them and they are not completed.
    /// </summary>
    private readonly HashSet<long> _skip = new();

    /// <summary>
    /// Set once by RegisterHandler; a non-null value is what blocks a second registration.
    /// </summary>
    private Func<IIncomingMessage<TMessageBody>, Task> _handler;

    private ServiceBusClient _client;

    private ServiceBusProcessor _processor;

    internal AsbQueueMessageSubscriber(IServiceBusConfiguration configuration,
        MessagingConfiguration           serviceMessagingConfiguration, IErrorLogger errorLogger)
    {
        _configuration                       = configuration;
        _errorLogger                         = errorLogger;
        MessageExchangeSubscribersChannelName = serviceMessagingConfiguration.MessageExchangeSubscribersChannelName;
    }

    internal AsbQueueMessageSubscriber(IServiceBusConfiguration configuration, string forChannelName,
        IErrorLogger                                            errorLogger)
    {
        _configuration                       = configuration;
        _errorLogger                         = errorLogger;
        MessageExchangeSubscribersChannelName = forChannelName;
    }


    /// <summary>
    ///     this method can only be called once
    /// </summary>
    /// <exception cref="Exception"></exception>
    /// <exception cref="NullReferenceException"></exception>
    public void RegisterHandler(Func<IIncomingMessage<TMessageBody>, Task> handler)
    {
        // The handler check comes first, so a second call throws before another client and
        // processor are created.
        if (_handler != null)
            throw new Exception("Cannot register another handler.");

        if (_configuration == null)
            throw new NullReferenceException(nameof(IServiceBusConfiguration));


        _client = new ServiceBusClient(_configuration.ConnectionString);
        // AutoCompleteMessages is off so completion is decided in MessageHandler. A
        // MaxConcurrentCalls of 0 is raised to 1 (a configured 4 stays 4), and an unset
        // MaxAutoRenewDuration becomes five minutes of lock renewal.
        _processor = _client.CreateProcessor(MessageExchangeSubscribersChannelName, new ServiceBusProcessorOptions
        {
            ReceiveMode = _configuration.UsePeekAndLock
                ? ServiceBusReceiveMode.PeekLock
                : ServiceBusReceiveMode.ReceiveAndDelete,
            MaxConcurrentCalls = _configuration.MaxConcurrentCalls == 0 ? 1 : _configuration.MaxConcurrentCalls,
            AutoCompleteMessages = false,
            MaxAutoLockRenewalDuration = _configuration.MaxAutoRenewDuration == default
                ? TimeSpan.FromMinutes(5)
                : _configuration.MaxAutoRenewDuration
        });
        _handler = handler;

        _errorLogger.AddToSystemLog($"AsbQueueMessageSubscriber: Set message handler.  Message type: " +
                                    typeof(TMessageBody).Name);


        // The callbacks are attached before StartProcessing can run, so no message is received
        // without them in place.
        _processor.ProcessMessageAsync += MessageHandler;
        _processor.ProcessErrorAsync   += ExceptionHandler;
    }

    public async Task StartProcessing(CancellationToken cancellationToken)
    {
        if (_processor == null)
            throw new Exception("ServiceBusProcessor is not set.  Did you call RegisterHandler()?");

        await _processor.StartProcessingAsync(cancellationToken);
    }

    public async Task StopProcessing(CancellationToken cancellationToken)
    {
        if (_processor == null)
            throw new Exception("ServiceBusProcessor is not set.  Did you call RegisterHandler()?");

        await _processor.StopProcessingAsync(cancellationToken);
    }

    /// <summary>
    /// Requires RegisterHandler to have run, as it uses _processor and _client directly. The
    /// processor is stopped and disposed before the client it was created from.
    /// </summary>
    public async Task Close()
    {
        await _processor.StopProcessingAsync();
        _processor.ProcessMessageAsync -= MessageHandler;
        _processor.ProcessErrorAsync   -= ExceptionHandler;
        await _processor.DisposeAsync();
        await _client.DisposeAsync();
    }

    public string MessageExchangeSubscribersChannelName { get; }

    private async Task MessageHandler(ProcessMessageEventArgs messageEventArgs)
    {
        // A missing message or sequence number aborts before any logging or deserialization.
        var sequenceNumber = messageEventArgs?.Message?.SequenceNumber;
        if (sequenceNumber == null)
            throw new Exception("Could not determine sequence number");

        if (_skip.Contains(sequenceNumber.Value))
        {
            _errorLogger.AddToSystemLog($"Skipping message number {sequenceNumber.Value}");
            return;
        }

        _errorLogger.AddToSystemLog($"Received message number {sequenceNumber} for processing");


        // Built before the try, so a body that fails to deserialize throws straight out without
        // being completed or dead-lettered here.
        var incomingMessage = new AsbIncomingMessage<TMessageBody>(messageEventArgs.Message);

        try
        {
            if (_handler == null)
                throw new NullReferenceException("_handler");

            await _handler(incomingMessage);


            if (_configuration.UsePeekAndLock)
            {
                // Completion is skipped in ReceiveAndDelete mode, where the message was removed on
                // receipt.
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

            // Rethrown after dead-lettering or logging so the processor's error callback also sees
            // the failure.
            throw;
        }
    }


    private async Task ExceptionHandler(ProcessErrorEventArgs exceptionReceivedEventArgs)
    {
        // Waits one second, then logs and rethrows, wrapping the original exception together with
        // the entity path and namespace.
        await Task.Delay(1000);
        var ex = exceptionReceivedEventArgs.Exception;
        var context = exceptionReceivedEventArgs;

        var errorMessageBuilder = new StringBuilder()
            .AppendLine($"AzureServiceBus Message handler encountered an exception {ex}.")
            .AppendLine($"- Entity Path: {context.EntityPath}")
            .AppendLine($"- Namespace: {context.FullyQualifiedNamespace}");

        var errorMessage = errorMessageBuilder.ToString();
        _errorLogger?.AddToErrorLog(new Exception(errorMessage));

        throw new Exception(errorMessage, exceptionReceivedEventArgs.Exception);
    }
}
