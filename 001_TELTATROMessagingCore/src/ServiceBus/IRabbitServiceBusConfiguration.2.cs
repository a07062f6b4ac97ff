/*
 * Settable RabbitMQ connection settings, together with the calling application's name and a debug
 * flag.
 */
namespace TELTATRO.Messaging.Core.ServiceBus
{
    public interface IRabbitServiceBusConfiguration
    {
        string RabbitHost { get; set; }
        string RabbitUsername { get; set; }
        string RabbitPassword { get; set; }
        string CallingApplicationName { get; set; }
        bool DebugMode { get; set; }
    }
}
