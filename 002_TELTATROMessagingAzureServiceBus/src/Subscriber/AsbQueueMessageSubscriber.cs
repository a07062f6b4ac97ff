/*
 * Receives messages from one queue channel through a ServiceBusProcessor and passes each one,
 * deserialized, to a single registered handler. RegisterHandler must be called first: it builds
 * the client and processor and wires both callbacks, after which StartProcessing and
 * StopProcessing control delivery and Close tears everything down. After a successful handler call
 * the message is completed in PeekLock mode; a failure is handed to AsbFailedMessageSettlement,
 * and any failure it does not absorb is rethrown to the processor's error callback.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Azure.Messaging.ServiceBus;
using TELTATRO.Common.Logging;
using TELTATRO.Messaging.Core.ServiceBus;
using TELTATRO.Messaging.Core.ServiceBus.Configuration;

namespace TELTATRO.Messaging.AzureServiceBus.Subscriber;

internal class AsbQueueMessageSubscriber<TMessageBody>: IMessageSubscriber<TMessageBody> where TMessageBody : class
{
	private readonly IServiceBusConfiguration _configuration;
	private readonly IErrorLogger _errorLogger;

	public string MessageExchangeSubscribersChannelName { get; }

	private Func<IIncomingMessage<TMessageBody>, Task> _handler;
	private ServiceBusClient _client;
	private ServiceBusProcessor _processor;

	/// <summary>
	/// Messages whose sequence number is in this set are logged and returned from MessageHandler
	/// without reaching the handler.
	/// </summary>
	private readonly HashSet<long> _skip = [];

	internal AsbQueueMessageSubscriber(IServiceBusConfiguration configuration, MessagingConfiguration serviceMessagingConfiguration, IErrorLogger errorLogger)
	{
		_configuration = configuration;
		_errorLogger = errorLogger;
		MessageExchangeSubscribersChannelName = serviceMessagingConfiguration.MessageExchangeSubscribersChannelName;
	}

	
	internal AsbQueueMessageSubscriber(IServiceBusConfiguration configuration, string forChannelName, IErrorLogger errorLogger)
	{
		_configuration = configuration;
		_errorLogger = errorLogger;
		MessageExchangeSubscribersChannelName = forChannelName;
	}

	public void RegisterHandler(Func<IIncomingMessage<TMessageBody>, Task> handler)
	{
		// Only one handler is allowed per subscriber; a second call throws before any new client
		// is created.
		if (_handler != null)
		{
			throw new Exception("Cannot register another handler.");
		}

		if (_configuration == null)
		{
			throw new NullReferenceException(nameof(IServiceBusConfiguration));
		}
		_client = new ServiceBusClient(_configuration.ConnectionString);
		// Auto-complete is off because MessageHandler completes the message itself, and only after
		// the handler succeeds; a MaxConcurrentCalls of 0 becomes 1, and an unset renewal duration
		// becomes five minutes.
		_processor = _client.CreateProcessor(MessageExchangeSubscribersChannelName, new ServiceBusProcessorOptions
		{
			ReceiveMode = _configuration.UsePeekAndLock ? ServiceBusReceiveMode.PeekLock : ServiceBusReceiveMode.ReceiveAndDelete,
			MaxConcurrentCalls = _configuration.MaxConcurrentCalls == 0 ? 1 : _configuration.MaxConcurrentCalls,
			AutoCompleteMessages = false,
			MaxAutoLockRenewalDuration = _configuration.MaxAutoRenewDuration == default ? TimeSpan.FromMinutes(5) : _configuration.MaxAutoRenewDuration
		});
		
		_handler = handler;
		_errorLogger.AddToSystemLog("AsbQueueMessageSubscriber: Set message handler.  Message type: " + typeof(TMessageBody).Name);

		_processor.ProcessMessageAsync += MessageHandler;
		_processor.ProcessErrorAsync += ExceptionHandler;
	}

	public async Task StartProcessing(CancellationToken cancellationToken)
	{
		if (_processor == null)
		{
			throw new Exception("ServiceBusProcessor is not set.  Did you call RegisterHandler()?");
		}
		await _processor.StartProcessingAsync(cancellationToken);
	}

	public async Task StopProcessing(CancellationToken cancellationToken)
	{
		if (_processor == null)
		{
			throw new Exception("ServiceBusProcessor is not set.  Did you call RegisterHandler()?");
		}
		await _processor.StopProcessingAsync(cancellationToken);
	}

	/// <summary>
	/// Close relies on RegisterHandler having created the processor and client, and it disposes the
	/// processor before the client that created it.
	/// </summary>
	public async Task Close()
	{
		await _processor.StopProcessingAsync();
		_processor.ProcessMessageAsync -= MessageHandler;
		_processor.ProcessErrorAsync -= ExceptionHandler;
		await _processor.DisposeAsync();
		await _client.DisposeAsync();
	}

	private async Task MessageHandler(ProcessMessageEventArgs messageEventArgs)
	{
		var messageNumber = messageEventArgs?.Message?.SequenceNumber;
		if (!messageNumber.HasValue)
		{
			throw new Exception("Could not determine sequence number");
		}
		var sequenceNumber = messageNumber.Value;
		if (_skip.Contains(sequenceNumber))
		{
			_errorLogger.AddToSystemLog($"Skipping message number {sequenceNumber}");
			return;
		}
		_errorLogger.AddToSystemLog($"Received message number {sequenceNumber} for processing");
		// Built outside the try, so a body that fails to deserialize throws straight to the
		// processor rather than going through settlement.
		var incomingMessage = new AsbIncomingMessage<TMessageBody>(messageEventArgs.Message);

		try
		{
			if (_handler == null)
			{
				throw new NullReferenceException(nameof(_handler));
			}
			await _handler(incomingMessage);
			// In ReceiveAndDelete mode the message was removed on receipt, so there is nothing to
			// complete.
			if (_configuration.UsePeekAndLock)
			{
                await messageEventArgs.CompleteMessageAsync(messageEventArgs.Message);
				_errorLogger.AddToSystemLog($"Completed message number {sequenceNumber}.  UsePeekAndLock=true");
			}
		}
		catch (Exception ex)
		{
			// True means the message was abandoned for redelivery and the failure is absorbed;
			// otherwise the exception is rethrown, so the processor reports it to
			// ExceptionHandler.
			if (await AsbFailedMessageSettlement.Settle(messageEventArgs, ex, _configuration, _errorLogger))
			{
				return;
			}
			throw;
		}
	}

	private async Task ExceptionHandler(ProcessErrorEventArgs exceptionReceivedEventArgs)
	{
		// Waits one second, logs the error with its entity path and namespace, then throws a
		// wrapping exception that keeps the original as its inner exception.
		await Task.Delay(1000);
		var sb = new StringBuilder().AppendLine($"AzureServiceBus Message handler encountered an exception {exceptionReceivedEventArgs.Exception}.")
			.AppendLine($"- Entity Path: {exceptionReceivedEventArgs.EntityPath}")
			.AppendLine($"- Namespace: {exceptionReceivedEventArgs.FullyQualifiedNamespace}");
		var message = sb.ToString();
		_errorLogger?.AddToErrorLog(new Exception(message));
		throw new Exception(message, exceptionReceivedEventArgs.Exception);
	}
}
