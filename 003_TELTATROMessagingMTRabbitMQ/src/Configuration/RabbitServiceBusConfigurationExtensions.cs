using TELTATRO.Messaging.Core.ServiceBus;
using TELTATRO.Messaging.MTRabbitMQ.ServiceBus;

namespace TELTATRO.Messaging.MTRabbitMQ.Configuration;

/// <summary>
/// Helpers for rendering the RabbitMQ part of a client's configuration.
/// </summary>
public static class RabbitServiceBusConfigurationExtensions
{
    /// <summary>
    /// A one line, log friendly description of a client's RabbitMQ configuration,
    /// eg <c>RabbitHost = localhost, RabbitUsername = guest, VirtualHost = /, CallingApplicationName = MyApp, DebugMode = False</c>.
    /// </summary>
    public static string ToLogText(this IRabbitServiceBusConfiguration configuration)
    {
        // A null configuration renders as "null" instead of throwing, so log calls can pass it as
        // it is.
        if (configuration == null)
        {
            return "null";
        }

        // RabbitPassword is never included; the virtual host comes from VirtualHostOf rather than
        // the raw property.
        return
            $"RabbitHost = {configuration.RabbitHost}, " +
            $"RabbitUsername = {configuration.RabbitUsername}, " +
            $"VirtualHost = {RabbitQueueDeclaration.VirtualHostOf(configuration)}, " +
            $"CallingApplicationName = {configuration.CallingApplicationName}, " +
            $"DebugMode = {configuration.DebugMode}";
    }
}
