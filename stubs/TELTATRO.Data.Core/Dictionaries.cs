// Stand-in for the maker's TELTATRO.Data.Core package (not served by any registry):
// the loose-dictionary readers and the object-to-dictionary conversion that the messaging code calls.
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TELTATRO.Data.Core.Dictionaries;

public static class DictionaryExtensions
{
    /// <summary>The value under key as text; null when the key is missing or the value is null.</summary>
    public static string GetSafeStringValue(this IDictionary<string, object> dictionary, string key) =>
        TryGet(dictionary, key, false, out var value) ? Convert.ToString(value) : null;

    /// <summary>
    /// The value under key as T: taken as it is when it already is a T, otherwise converted from its JSON
    /// form (a JSON token or a JSON string, as loose dictionaries read from configuration hold them).
    /// </summary>
    public static T GetSafeObjectValue<T>(this IDictionary<string, object> dictionary, string key, bool throwWhenMissing = false)
    {
        if (!TryGet(dictionary, key, throwWhenMissing, out var value)) return default;
        return value switch
        {
            T typed => typed,
            JToken token => token.ToObject<T>(),
            string json => JsonConvert.DeserializeObject<T>(json),
            _ => JToken.FromObject(value).ToObject<T>(),
        };
    }

    public static bool? GetSafeBooleanValue(this IDictionary<string, object> dictionary, string key, bool throwWhenMissing = false) =>
        TryGet(dictionary, key, throwWhenMissing, out var value) ? Convert.ToBoolean(Scalar(value)) : null;

    public static int GetSafeIntValue(this IDictionary<string, object> dictionary, string key) =>
        dictionary.GetSafeIntValueNullable(key) ?? 0;

    public static int? GetSafeIntValueNullable(this IDictionary<string, object> dictionary, string key, bool throwWhenMissing = false) =>
        TryGet(dictionary, key, throwWhenMissing, out var value) ? Convert.ToInt32(Scalar(value)) : null;

    /// <summary>The object's public readable properties by name; nested objects are taken as they are unless recursive.</summary>
    public static IDictionary<string, object> ToDictionary(this object source, bool recursive)
    {
        var result = new Dictionary<string, object>();
        foreach (var property in source.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (!property.CanRead || property.GetIndexParameters().Length > 0) continue;
            var value = property.GetValue(source);
            result[property.Name] = recursive && value != null && !(value is string) && Type.GetTypeCode(value.GetType()) == TypeCode.Object && !value.GetType().IsValueType
                ? value.ToDictionary(true)
                : value;
        }
        return result;
    }

    private static object Scalar(object value) => value is JValue jValue ? jValue.Value : value;

    private static bool TryGet(IDictionary<string, object> dictionary, string key, bool throwWhenMissing, out object value)
    {
        value = null;
        if (dictionary != null && dictionary.TryGetValue(key, out value) && value != null && !(value is JValue { Type: JTokenType.Null }))
            return true;
        if (throwWhenMissing) throw new KeyNotFoundException($"The value '{key}' is missing.");
        return false;
    }
}
