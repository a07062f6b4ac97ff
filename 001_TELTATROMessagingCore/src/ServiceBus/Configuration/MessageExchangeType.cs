/*
 * Selects a queue or topic exchange; Queue is zero, so unset values mean Queue.
 */
using System.Diagnostics.CodeAnalysis;

namespace TELTATRO.Messaging.Core.ServiceBus.Configuration;

[SuppressMessage("ReSharper", "InconsistentNaming")]
public enum MessageExchangeType
{
   Queue = 0,
   Topic,
}
