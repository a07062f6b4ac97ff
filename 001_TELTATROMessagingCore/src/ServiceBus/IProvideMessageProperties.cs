using System.Collections.Generic;

namespace TELTATRO.Messaging.Core.ServiceBus;

/// <summary>
/// Provides properties that will be attached to the outgoing messages.
/// MessageBroker will attach these properties to <see cref="OutgoingMessage.Properties"/>.
/// <remarks>Convention is to capitalize the names of the properties</remarks>
/// </summary>
public interface IProvideMessageProperties
{
   /// <summary>
   /// Returns properties for the next <see cref="OutgoingMessage"/>
   /// </summary>
   /// <returns>A list of unique properties.</returns>
   IDictionary<string, object> GetMessageProperties();

   /// <summary>
   /// The topic message properties filter that drives consumer compartments.
   /// Defaults to <see cref="BasicMessages.SystemProperty.BACKPLANE"/>.
   /// </summary>
   string MessageRoutingKey { get; }
}
