/*
 * Converts a Stack<TItem> to and from a JSON array, writing each item's type name, and keeps the
 * stack's order across a round trip: WriteJson emits items top first and ReadJson pushes them back
 * in reverse.
 */
namespace TELTATRO.Messaging.Core.Serialization
{
    using System;
    using System.Collections.Generic;
    using Newtonsoft.Json;

    public class StackConverter<TStack, TItem> : JsonConverter<TStack> where TStack : Stack<TItem>, new()
    {
        // Shared, so the types it resolves stay cached across reads.
        private static readonly ExpectedTypesSerializationBinder Binder = new();

        public override void WriteJson(JsonWriter writer, TStack value, JsonSerializer serializer)
        {
            // This sets type-name handling on the serializer passed in, so each item's runtime
            // type is written even when it is a subclass of TItem.
            serializer.TypeNameHandling = TypeNameHandling.Objects;

            writer.WriteStartArray();
            foreach (var task in value)
            {
                serializer.Serialize(writer, task, task.GetType());
            }
            writer.WriteEndArray();
        }

        public override TStack ReadJson(JsonReader reader, Type objectType, TStack existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            serializer.TypeNameHandling = TypeNameHandling.Objects;
            serializer.SerializationBinder = Binder;

            var array = serializer.Deserialize<List<TItem>>(reader);
            if (array == null)
                return default;

            var stack = objectType == typeof(Stack<TItem>)
                ? (TStack)new Stack<TItem>(array.Count)
                : default;

            // Pushing from the last element back to the first restores the order: [A, B] pushes B
            // then A, leaving A on top as it was when written.
            for (int i = array.Count - 1; i >= 0; i--)
            {
                stack.Push(array[i]);
            }

            return stack;
        }
    }
}
