/*
 * Lets callers read a subscriber's health through a single read-only property.
 */
namespace TELTATRO.Messaging.MTRabbitMQ.Subscriber;

public interface IProvideSubscriberHealth
{
    RabbitSubscriberHealth Health { get; }
}
