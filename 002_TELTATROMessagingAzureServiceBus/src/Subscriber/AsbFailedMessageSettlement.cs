/*
 * Decides what happens to a message whose handler threw: it logs the failure, then leaves the
 * message, abandons it for redelivery or dead-letters it, depending on the configuration. The
 * result tells the caller whether the failure is fully dealt with (true) or should still be
 * rethrown (false).
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Azure.Messaging.ServiceBus;
using TELTATRO.Common.Logging;
using TELTATRO.Messaging.AzureServiceBus.Configuration;
using TELTATRO.Messaging.Core.ServiceBus;

namespace TELTATRO.Messaging.AzureServiceBus.Subscriber;

internal static class AsbFailedMessageSettlement
{
	internal const string LastFailurePropertyName = "TELTATRO.LastFailure";

	private const int LastFailureMaxLength = 1024;

	/// <summary>
	/// Only the concrete ServiceBusConfiguration carries this flag; any other
	/// IServiceBusConfiguration gives false, so its failures are dead-lettered.
	/// </summary>
	internal static bool AbandonsForRedelivery(IServiceBusConfiguration configuration) =>
		configuration is ServiceBusConfiguration asb && asb.AbandonFailedMessagesForRedelivery;

	internal static async Task<bool> Settle(
		ProcessMessageEventArgs messageEventArgs, System.Exception handlerException,
		IServiceBusConfiguration configuration, IErrorLogger errorLogger)
	{
		var message = messageEventArgs.Message;
		var header = $"Error on message '{message.Subject}', CorrelationID: {message.CorrelationId}, delivery {message.DeliveryCount}";

		// In ReceiveAndDelete mode the message is already gone, so the failure can only be logged.
		if (!configuration.UsePeekAndLock)
		{
			errorLogger?.AddToErrorLog(handlerException, 
				header + " - WARNING: message could not be abandoned or dead-lettered because PeekLock is configured as false");
			return false;
		}

		if (AbandonsForRedelivery(configuration))
		{
			errorLogger?.AddToErrorLog(handlerException,
				header + " - Abandoning message for redelivery (the entity's MaxDeliveryCount dead-letters it when retries run out)");

			var last = handlerException.Message ?? handlerException.GetType().Name;
			var properties = new Dictionary<string, object>
			{
				[LastFailurePropertyName] = last.Length > LastFailureMaxLength ? last.Substring(0, LastFailureMaxLength) : last
			};
			await messageEventArgs.AbandonMessageAsync(message, properties);
			return true;
		}

		errorLogger?.AddToErrorLog(handlerException, header + " - Deadlettering message");
		await messageEventArgs.DeadLetterMessageAsync(message, handlerException.Message, handlerException.ToString());
		return false;
	}
}
