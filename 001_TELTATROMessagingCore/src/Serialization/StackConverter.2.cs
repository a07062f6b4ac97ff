/*
 * Converts a stack of tasks to and from a JSON array. Writing emits the items in enumeration
 * order, top first, and adds a $type name to each object. Reading first checks every $type in the
 * array against an allow-list. It then deserializes the items and pushes them back in reverse, so
 * the original top ends up on top again. WorkflowTask here is a generic type parameter, so every
 * typeof(WorkflowTask) means whatever type argument is supplied.
 */
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Linq;

namespace TELTATRO.Messaging.Core.Serialization
{
    public class StackConverter<TStack, WorkflowTask> : JsonConverter<TStack> where TStack : Stack<WorkflowTask>, new()
    {
        public override void WriteJson(JsonWriter writer, TStack value, JsonSerializer serializer)
        {
            // Setting $type on every object lets ReadJson restore each item's concrete subtype.
            // The setting is made on the serializer passed in.
            serializer.TypeNameHandling = TypeNameHandling.Objects;

            writer.WriteStartArray();
            foreach (var item in value)
            {
                // Serializing by runtime type includes the properties of subclasses, not just
                // those of the declared item type.
                var type = item!.GetType();
                serializer.Serialize(writer, item, type);
            }
            writer.WriteEndArray();
        }

        public override TStack? ReadJson(JsonReader reader, Type objectType, TStack? existingValue, bool hasExistingValue,
            JsonSerializer serializer)
        {
            serializer.TypeNameHandling = TypeNameHandling.Objects;

            // A JSON null yields a null stack.
            if (reader.TokenType == JsonToken.Null)
                return null;

            var array = JArray.Load(reader);
            // This check runs before any object is created, so a disallowed $type fails before
            // deserialization.
            EnsureExpectedTypes(array);

            List<WorkflowTask>? items = array.ToObject<List<WorkflowTask>>(serializer);
            if (items is null)
                return null;

            // The stack is built here only when the target type is exactly Stack of the item type.
            var result = objectType == typeof(Stack<WorkflowTask>)
                ? (TStack?) new Stack<WorkflowTask>(items.Count)
                : default(TStack);
            // Pushing from last to first restores the order. For example, a stack with A on top,
            // then B and C, is written as [A,B,C]; pushing C, then B, then A leaves A on top.
            for (int i = items.Count - 1; i >= 0; --i)
            {
                result!.Push(items[i]);
            }
            return result;
        }

        private static void EnsureExpectedTypes(JArray array)
        {
            // Walks every object in the array, nested ones included, and checks each $type
            // property it finds.
            foreach (var typeProperty in array.DescendantsAndSelf().OfType<JObject>()
                         .Select(o => o.Property("$type")).Where(p => p != null))
            {
                var typeName = typeProperty!.Value.ToString();
                // A name that cannot be resolved gives null and is rejected, the same as a type
                // that is not allowed.
                var type = Type.GetType(typeName, throwOnError: false);
                if (type is null || !IsExpectedType(type))
                    throw new JsonSerializationException($"Type '{typeName}' is not expected in a task stack.");
            }
        }

        private static bool IsExpectedType(Type type)
        {
            // An array type is judged by its element type; for example, an array of the item type
            // is allowed.
            if (type.IsArray)
                return IsExpectedType(type.GetElementType()!);
            // Any type assignable to the item type is allowed, as is any type from the item type's
            // assembly.
            if (typeof(WorkflowTask).IsAssignableFrom(type) || type.Assembly == typeof(WorkflowTask).Assembly)
                return true;
            // Otherwise only core-library types are allowed, and all of their generic arguments
            // must also pass. For example, List<string> is allowed, and non-generic core types
            // pass because they have no arguments.
            return type.Assembly == typeof(object).Assembly && type.GetGenericArguments().All(IsExpectedType);
        }
    }
}
