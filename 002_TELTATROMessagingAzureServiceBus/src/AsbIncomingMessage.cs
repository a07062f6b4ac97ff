/*
 * Wraps one received Service Bus message: its body is decoded as UTF-8 text and deserialized by
 * Json.NET into TMessageBody during construction, so callers read the typed body, the raw text,
 * the sequence number and the redelivery flag from one object.
 */
using Azure.Messaging.ServiceBus;
using TELTATRO.Messaging.Core.Serialization;
using TELTATRO.Messaging.Core.ServiceBus;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Serialization;
using Polly;
using System.Text;


namespace TELTATRO.Messaging.AzureServiceBus;

public class AsbIncomingMessage<TMessageBody>: IIncomingMessage<TMessageBody> where TMessageBody : class
	{
        internal readonly ServiceBusReceivedMessage Message;
		internal readonly TMessageBody DeserializedBody;
        internal readonly List<string> Errors;	
		// One binder per message type, so the types it resolves stay cached across messages.
		private static readonly ExpectedTypesSerializationBinder Binder = new(typeof(TMessageBody));
		
		internal AsbIncomingMessage(ServiceBusReceivedMessage message)
		{
			Message = message;
			SerializedMessageBody = message?.Body == null ? null : Encoding.UTF8.GetString(message.Body);
			// A null message or body returns here, leaving DeserializedBody and Errors null, so
			// MessageBody reads null.
			if (SerializedMessageBody == null)
			{
				return;
			}
			
			Errors = [];
			DeserializedBody = JsonConvert.DeserializeObject<TMessageBody>(SerializedMessageBody, new JsonSerializerSettings()
			{
				TypeNameHandling = TypeNameHandling.Auto,
				SerializationBinder = Binder,
                Error = HandleDeserializationError
			});
			// Errors are gathered rather than thrown one at a time, so one exception reports all
			// of them, joined by '|'.
			if (Errors.Any())
			{
				throw new Exception($"Could not deserialize message of type '{typeof(TMessageBody).Name}': seq {message.SequenceNumber}.  Errors are: {string.Join('|', Errors)}");
			}
		}

        private void HandleDeserializationError(object sender, Newtonsoft.Json.Serialization.ErrorEventArgs args)
		{ 
			Errors.Add(args.ErrorContext.Error.Message);
			// Marking the error handled lets Json.NET go on past it, which is how every error gets
			// gathered.
			args.ErrorContext.Handled = true;
		}

		public TMessageBody MessageBody => DeserializedBody;
		public string SerializedMessageBody { get; }
		public ulong SequenceNumber => Convert.ToUInt64(Message.SequenceNumber);
		/// <summary>
		/// DeliveryCount starts at 1, so a first delivery gives false and a second gives true; a
		/// null Message also gives false.
		/// </summary>
		public bool Redelivered => Message?.DeliveryCount > 1;
	}
