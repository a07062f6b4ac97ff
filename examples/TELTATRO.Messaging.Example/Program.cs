/*
 * Exits with 2 on bad arguments and 0 otherwise. The saga is built from the file before any
 * transport is touched; with a transport, the subscriber is registered and started before the
 * publish, and the program waits on a TaskCompletionSource that the handler completes.
 */
using Newtonsoft.Json;
using TELTATRO.Common.SimpleLogging.Console;
using TELTATRO.Messaging.AzureServiceBus.Configuration;
using TELTATRO.Messaging.AzureServiceBus.Publisher;
using TELTATRO.Messaging.AzureServiceBus.Subscriber;
using TELTATRO.Messaging.Core.ServiceBus;
using TELTATRO.Messaging.Core.Workflow;
using TELTATRO.Messaging.Core.Workflow.BuilderExtensions;
using TELTATRO.Messaging.Core.Workflow.Configuration;
using TELTATRO.Messaging.MTRabbitMQ.Configuration;
using TELTATRO.Messaging.MTRabbitMQ.Publisher;
using TELTATRO.Messaging.MTRabbitMQ.Subscriber;

// Reads a saga configuration file and builds the saga it describes. Alone it prints the saga as the bus carries
// it; with a transport it publishes the saga on a queue and prints what a subscriber of that queue receives.
const string Usage = "usage: TELTATRO.Messaging.Example <saga-configuration.json> [rabbitmq <host> | asb <connection string>]";
if (args.Length < 1)
{
    Console.Error.WriteLine(Usage);
    return 2;
}

var configuration = JsonConvert.DeserializeObject<SagaConfiguration>(File.ReadAllText(args[0]));
// The file name without its extension becomes the saga name; for example, orders.json gives
// orders.
var saga = new SagaBuilder(Path.GetFileNameWithoutExtension(args[0]), configuration).AddTasks(configuration.Tasks).Saga;
if (args.Length == 1)
{
    Console.WriteLine(ToJson(saga));
    return 0;
}

(IServiceBusPublisherFactory<Saga> publishers, IServiceBusSubscriberFactory<Saga> subscribers) = args switch
{
    [_, "rabbitmq", var host] => Rabbit(new RabbitServiceBusConfiguration
    {
        RabbitHost = host, RabbitUsername = "guest", RabbitPassword = "guest", CallingApplicationName = "teltatro-example",
    }),
    [_, "asb", var connectionString] => Asb(new ServiceBusConfiguration { ConnectionString = connectionString, UsePeekAndLock = true }),
    _ => (null, null),
};
// Any argument shape the switch does not match, such as a transport word with no value or an
// unknown transport, gives the null pair and the usage message.
if (publishers == null)
{
    Console.Error.WriteLine(Usage);
    return 2;
}

const string Channel = "teltatro-example";
var received = new TaskCompletionSource<Saga>();
var subscriber = subscribers.CreateMessageSubscriber(Channel);
// Only the saga with this run's instance ID completes the wait; other messages return false.
// TrySetResult ignores a second delivery instead of throwing.
subscriber.RegisterHandler(message => Task.FromResult(message.MessageBody.InstanceID == saga.InstanceID && received.TrySetResult(message.MessageBody)));
// Processing starts before publishing, so the handler is in place when the saga arrives.
await subscriber.StartProcessing(CancellationToken.None);
var response = await publishers.CreateMessagePublisher(Channel).EnqueueMessage(saga);
Console.WriteLine($"published saga {saga.InstanceID} to '{Channel}': {response.WasSuccessful}");
Console.WriteLine("received:");
// WaitAsync throws TimeoutException when no matching saga arrives within 30 seconds, which ends
// the program before Close runs.
Console.WriteLine(ToJson(await received.Task.WaitAsync(TimeSpan.FromSeconds(30))));
await subscriber.Close();
return 0;

static (IServiceBusPublisherFactory<Saga>, IServiceBusSubscriberFactory<Saga>) Rabbit(RabbitServiceBusConfiguration rabbit) =>
    (new RabbitPublisherFactory<Saga>(rabbit, null), new RabbitSubscriberFactory<Saga>(rabbit, null));

// The Azure Service Bus client here is the stand-in in stubs/, whose broker lives in this process.
static (IServiceBusPublisherFactory<Saga>, IServiceBusSubscriberFactory<Saga>) Asb(ServiceBusConfiguration asb) =>
    (new AsbPublisherFactory<Saga>(asb, null), new AsbSubscriberFactory<Saga>(asb, new ConsoleErrorLogger()));

// TypeNameHandling.Auto writes $type only where a value's runtime type differs from its declared
// type.
static string ToJson(Saga saga) => JsonConvert.SerializeObject(saga, Formatting.Indented,
    new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto });
