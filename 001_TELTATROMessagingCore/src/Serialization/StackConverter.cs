namespace TELTATRO.Messaging.Core.Serialization
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Writes a stack as a JSON array in pop order with $type tags and rebuilds it in that same
    /// order.
    /// </summary>
    public class StackConverter<TStack, WorkflowTask> : JsonConverter<TStack> where TStack : Stack<WorkflowTask>, new()
    {
        public override void WriteJson(JsonWriter writer, TStack value, JsonSerializer serializer)
        {
            serializer.TypeNameHandling = TypeNameHandling.Objects;

            writer.WriteStartArray();
            foreach (var task in value)
            {
                var type = task.GetType();
                serializer.Serialize(writer, task, type);
            }
            writer.WriteEndArray();
        }

        public override TStack ReadJson(JsonReader reader, Type objectType, TStack existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            serializer.TypeNameHandling = TypeNameHandling.Objects;

            if (reader.TokenType == JsonToken.Null)
                return default;

            // Every $type in the payload is checked before any object is built, so a disallowed
            // type fails the read with JsonSerializationException.
            var json = JArray.Load(reader);
            EnsureExpectedTypes(json);

            var array = json.ToObject<List<WorkflowTask>>(serializer);
            if (array == null)
                return default;

            var stack = objectType == typeof(Stack<WorkflowTask>)
                ? (TStack)new Stack<WorkflowTask>(array.Count)
                : default;

            for (int i = array.Count - 1; i >= 0; i--)
            {
                stack.Push(array[i]);
            }

            return stack;
        }

        private static void EnsureExpectedTypes(JArray array)
        {
            foreach (var typeProperty in array.DescendantsAndSelf().OfType<JObject>()
                         .Select(o => o.Property("$type")).Where(p => p != null))
            {
                var typeName = typeProperty.Value.ToString();
                var type = Type.GetType(typeName, throwOnError: false);
                if (type is null || !IsExpectedType(type))
                    throw new JsonSerializationException($"Type '{typeName}' is not expected in a task stack.");
            }
        }

        /// <summary>
        /// Allows arrays of allowed types, task types, types from this assembly, and core library
        /// types whose generic arguments are all allowed.
        /// </summary>
        private static bool IsExpectedType(Type type)
        {
            if (type.IsArray)
                return IsExpectedType(type.GetElementType());
            if (typeof(WorkflowTask).IsAssignableFrom(type) || type.Assembly == typeof(WorkflowTask).Assembly)
                return true;
            return type.Assembly == typeof(object).Assembly && type.GetGenericArguments().All(IsExpectedType);
        }
    }
}
