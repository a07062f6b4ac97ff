/*
 * Wraps one received Service Bus message, decoding its body as UTF-8 text and deserializing that
 * JSON into TMessageBody. Json.NET errors are gathered through a settings callback and then thrown
 * together as one exception, so construction either yields a readable body or fails.
 */
using System.Text;
using Azure.Messaging.ServiceBus;
using TELTATRO.Messaging.Core.ServiceBus;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace TELTATRO.Messaging.AzureServiceBus;

public class AsbIncomingMessage<TMessageBody> : IIncomingMessage<TMessageBody> where TMessageBody : class
{
    internal readonly ServiceBusReceivedMessage Message;

    internal readonly TMessageBody? DeserializedBody;
    internal readonly List<string> Errors;
    public TMessageBody? MessageBody => DeserializedBody;

    public string? SerializedMessageBody { get; }

    public ulong SequenceNumber => Convert.ToUInt64(Message.SequenceNumber);

    internal AsbIncomingMessage(ServiceBusReceivedMessage message)
    {
        Message               = message;
        SerializedMessageBody = message?.Body == null ? null : Encoding.UTF8.GetString(message.Body);


        // A null message or null body leaves SerializedMessageBody, MessageBody and Errors all
        // null, and no exception is raised.
        if (SerializedMessageBody == null) return;

        Errors = new List<string>();
        DeserializedBody = JsonConvert.DeserializeObject<TMessageBody>(SerializedMessageBody,
            new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.None,
                Error = HandleDeserializationError
            });


        if (Errors.Any())
            throw new Exception(
                $"Could not deserialize message of type '{typeof(TMessageBody).Name}': seq {message.SequenceNumber}.  Errors are: {string.Join('|', Errors)}");
    }

    /// <summary>
    /// Marking each error handled lets Json.NET continue past it, so every problem in the body is
    /// recorded before the constructor throws.
    /// </summary>
    private void HandleDeserializationError(object? sender, Newtonsoft.Json.Serialization.ErrorEventArgs args)
    {
        Errors.Add(args.ErrorContext.Error.Message);
        args.ErrorContext.Handled = true;
    }
}
