using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TELTATRO.Common.Logging;
using TELTATRO.Messaging.AzureServiceBus.Publisher;
using TELTATRO.Messaging.Core.ServiceBus;
using TELTATRO.Messaging.Core.ServiceBus.Configuration;
using Azure.Messaging.ServiceBus;
using Azure.Messaging.ServiceBus.Administration;

namespace TELTATRO.Messaging.AzureServiceBus.Subscriber
{
    /// <summary>
    /// Uses Subscription name
    /// </summary>
    /// <typeparam name="TMessageBody"></typeparam>
    internal class AsbTopicMessageSubscriber<TMessageBody> : IMessageSubscriber<TMessageBody> where TMessageBody : class 
    {
        private readonly IServiceBusConfiguration _configuration;
        private readonly IErrorLogger _errorLogger;
        private Func<IIncomingMessage<TMessageBody>, Task> _handler;
        private ServiceBusClient _client;
        private ServiceBusProcessor? _processor;
        private int _recovering;
        private readonly string _topicName;
        public string SubscriptionName { get; }
        public string MessageExchangeSubscribersChannelName { get; } // AKA SubscriberName

        // Messages that are skipped will be populated here.  If service restarts, skip queue should be empty to start with
        // - Can lead to bad path: If two services on the same queue and different message types, then the 2nd message might get skipped, but not handled by the other service
        private readonly HashSet<long> _skip = new HashSet<long>();
        private CancellationToken _externalCancellationToken = CancellationToken.None;

        /// <summary>
        /// Static, so there is one lock per closed generic type. It serializes the
        /// exists-then-create check among subscribers of the same TMessageBody in this process, but
        /// not across types or processes.
        /// </summary>
        private static object _lockObject = new object();

        internal AsbTopicMessageSubscriber(IServiceBusConfiguration configuration, TopicMessagingConfiguration topicMessagingConfiguration, IErrorLogger errorLogger)
        {
            if (string.IsNullOrEmpty(topicMessagingConfiguration.TopicName))
            {
                throw new ArgumentException("Topic based routing requires TopicName / SessionRoutingIdentifier in order to route back to subscribers", nameof(topicMessagingConfiguration.TopicName));
            }

            _configuration = configuration;
            _errorLogger = errorLogger;
            _topicName = topicMessagingConfiguration.TopicName;
            SubscriptionName = topicMessagingConfiguration.MessageExchangeSubscribersChannelName;
            MessageExchangeSubscribersChannelName = topicMessagingConfiguration.MessageExchangeSubscribersChannelName;

            // Blocks the constructor on management calls, so the subscription exists before
            // RegisterHandler builds a processor for it.
            CreateTopicSubscriptionIfNotExist();
        }

        /// <summary>
        /// The subscription is created with a 5-minute AutoDeleteOnIdle, so the bus can remove it,
        /// and ExceptionHandler calls this again to rebuild it. An existing subscription is left as
        /// is, even if its settings differ.
        /// </summary>
        void CreateTopicSubscriptionIfNotExist()
        {
            lock (_lockObject)
            {
                var serviceBusManagementClient = new ServiceBusAdministrationClient(_configuration.ConnectionString);

                // Create subscription if not present
                if (!serviceBusManagementClient.SubscriptionExistsAsync(_topicName, MessageExchangeSubscribersChannelName).Result)
                {
                    // Specific creation properties
                    serviceBusManagementClient.CreateSubscriptionAsync(
                        new CreateSubscriptionOptions(_topicName, MessageExchangeSubscribersChannelName)
                        {
                            AutoDeleteOnIdle = TimeSpan.FromMinutes(5),
                            DefaultMessageTimeToLive = TimeSpan.FromHours(4)
                        }).Wait();
                }
            }
        }

        /// <summary>
        /// Only one handler is allowed per instance, and a second call throws. The processor is
        /// built here, so StartProcessing and StopProcessing throw until this has run.
        /// </summary>
        public void RegisterHandler(Func<IIncomingMessage<TMessageBody>, Task> handler)
        {
            if (_handler != null)
            {
                throw new Exception("Cannot register another handler.");
            }
            if (_configuration == null)
            {
                throw new NullReferenceException(nameof(IServiceBusConfiguration));
            }
            _handler = handler;
            InitializeServiceBusProcessor();
        }

        private void InitializeServiceBusProcessor()
        {
            _client = new ServiceBusClient(_configuration.ConnectionString);
            // A configured 0 is read as 1 concurrent call, and an unset MaxAutoRenewDuration as 5
            // minutes. In ReceiveAndDelete mode the bus settles on receipt, so lock renewal and
            // completion do not apply.
            _processor = _client.CreateProcessor(_topicName, MessageExchangeSubscribersChannelName, new ServiceBusProcessorOptions
            {
                // Default is 1 and that is probably what we want - this will execute messages sequentially.
                // When using "PeekLock", if MaxConcurrentCalls > 1, that many messages are sent to this process.  We must then complete the message while the callback is still executing or else we can block
                MaxConcurrentCalls = (_configuration.MaxConcurrentCalls == 0) ? 1 : _configuration.MaxConcurrentCalls,

                // If user is using peek-and-lock, we want to manually complete or abandon depending on care handling or error handling logic
                AutoCompleteMessages = false,

                // 5 Min seems like a long time, but some message processing may take a while (e.g. bill run)
                // NOTE: For Azure Premium, max is 3600 seconds => 60 minutes
                MaxAutoLockRenewalDuration = _configuration.MaxAutoRenewDuration == default
                    ? TimeSpan.FromMinutes(5)
                    : _configuration.MaxAutoRenewDuration,

                // For direct handling we can take a little short-cut and say use Receive and Delete for peeked messages because if it does not reach our code, we cannot do anything about it by ourselves anyways
                ReceiveMode = _configuration.UsePeekAndLock ? ServiceBusReceiveMode.PeekLock : ServiceBusReceiveMode.ReceiveAndDelete
            });

            // Register message and exception handlers
            _processor.ProcessMessageAsync += MessageHandler;
            _processor.ProcessErrorAsync += ExceptionHandler;
        }

        public async Task StartProcessing(CancellationToken cancellationToken)
        {
            if (_processor == null)
            {
                throw new Exception("ServiceBusProcessor is not set.  Did you call RegisterHandler()?");
            }
            // Kept so the recovery path restarts the new processor with the same token.
            _externalCancellationToken = cancellationToken;
            await _processor.StartProcessingAsync(cancellationToken).ConfigureAwait(false);
            _errorLogger?.AddToSystemLog($"Processor for subscription '{MessageExchangeSubscribersChannelName}' started.");
        }

        public async Task StopProcessing(CancellationToken cancellationToken)
        {
            if (_processor == null)
            {
                throw new Exception("ServiceBusProcessor is not set.  Did you call RegisterHandler()?");
            }

            await _processor.StopProcessingAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Errors are logged, not thrown. The recovery path relies on this to carry on recreating
        /// the subscription after a failed dispose.
        /// </summary>
        public async Task Close()
        {
            try
            {
                if (_processor != null)
                {
                    await _processor.StopProcessingAsync().ConfigureAwait(false);
                
                    // Unregister message and exception handlers
                    _processor.ProcessMessageAsync -= MessageHandler;
                    _processor.ProcessErrorAsync -= ExceptionHandler;

                    // Dispose the processor, then the client that holds its connection
                    await _processor.DisposeAsync();
                    await _client.DisposeAsync();
                }
            }
            catch (Exception ex)
            {
                _errorLogger?.AddToSystemLog($"Exception while disposing processor: {ex.Message}");
            }
        }

        private async Task MessageHandler(ProcessMessageEventArgs messageEventArgs)
        {
            // A missing message or sequence number throws, and the processor reports that to
            // ExceptionHandler.
            long? messageNumber = messageEventArgs?.Message?.SequenceNumber;

            if (!messageNumber.HasValue)
            {
                throw new Exception("Could not determine sequence number");
            }
            // A skipped message is not completed. Under PeekLock its lock lapses and the bus can
            // deliver it again, to this or another receiver.
            if (_skip.Contains(messageNumber.Value))
            {
                _errorLogger.AddToSystemLog($"Skipping message number {messageNumber.Value}");
                //NOTE - do not set as Processed.  If another service needs this message, the message may still be in the queue and needs to stay there (for the the other service to pick it up)
                return;
            }

            _errorLogger.AddToSystemLog($"Received message number {messageNumber} for processing");
            var message = new AsbIncomingMessage<TMessageBody>(messageEventArgs.Message);
            try
            {
                // This FW calls the abstraction and implementations do the processing (e.g. settlement, etc.)
                await _handler.Invoke(message);

                // If settlement mode is "ReceiveAndDelete" then the message is already settled so no need to complete it
                if (_configuration.UsePeekAndLock)
                {
                    // Runs only after the handler returns. If completing fails, the exception goes
                    // through the same failed-settlement path as a handler error.
                    await messageEventArgs.CompleteMessageAsync(messageEventArgs.Message).ConfigureAwait(false);
                    _errorLogger.AddToSystemLog($"Completed message number {messageNumber}.  UsePeekAndLock=true");
                }
            }
            catch (Exception e)
            {
                // When Settle returns true, the failure counts as handled and is swallowed.
                // Otherwise it is rethrown for the processor to report.
                if (await AsbFailedMessageSettlement.Settle(messageEventArgs, e, _configuration, _errorLogger))
                {
                    return;
                }
                throw;
            }
        }

        private async Task ExceptionHandler(ProcessErrorEventArgs exceptionReceivedEventArgs)
        {
            var exception = exceptionReceivedEventArgs.Exception;

            // MessagingEntityNotFound means the subscription is gone, typically removed by
            // AutoDeleteOnIdle. Recovery runs on a separate task so this callback returns without
            // waiting for Close to stop the processor that raised it.
            if (exception is ServiceBusException sbEx && sbEx.Reason == ServiceBusFailureReason.MessagingEntityNotFound)
            {
                // One recovery at a time: the same error reported again while it runs comes from
                // the processor it replaces.
                if (Interlocked.Exchange(ref _recovering, 1) == 1)
                {
                    return;
                }
                _errorLogger?.AddToSystemLog($"Subscription '{MessageExchangeSubscribersChannelName}' was deleted (likely due to AutoDeleteOnIdle). Scheduling restart...");

                // Fire and forget recovery task
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // Order matters: stop and dispose the old processor, recreate the
                        // subscription, then build and start a fresh processor against it.
                        await Close(); // Dispose old processor
                        CreateTopicSubscriptionIfNotExist(); // Recreate subscription
                        _errorLogger?.AddToSystemLog($"Subscription '{MessageExchangeSubscribersChannelName}' recreated successfully.");

                        // We must dispose the old processor - if we reuse it, it enters an inert mode where it cannot be restarted
                        InitializeServiceBusProcessor(); // Reassign _processor

                        await _processor.StartProcessingAsync(_externalCancellationToken);
                        _errorLogger?.AddToSystemLog("Processor restarted successfully after subscription recreation.");
                    }
                    catch (Exception recoveryEx)
                    {
                        _errorLogger?.AddToErrorLog(recoveryEx, $"Failed to restart processor for subscription '{MessageExchangeSubscribersChannelName}'");
                    }
                    finally
                    {
                        Interlocked.Exchange(ref _recovering, 0);
                    }
                });
            }
            else
            {
                // The one-second pause holds each error callback, pacing the log when errors
                // repeat.
                await Task.Delay(1000);
                var sb = new StringBuilder();
                sb.AppendLine($"AzureServiceBus Message handler encountered an exception {exception}");
                sb.AppendLine($"- Entity Path: {exceptionReceivedEventArgs.EntityPath}");
                sb.AppendLine($"- Namespace: {exceptionReceivedEventArgs.FullyQualifiedNamespace}");

                string error = sb.ToString();
                _errorLogger?.AddToErrorLog(new Exception(error));

                throw new Exception(error, exception);
            }
        }
    }
}
