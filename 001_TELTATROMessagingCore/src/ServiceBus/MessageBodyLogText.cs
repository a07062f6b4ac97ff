namespace TELTATRO.Messaging.Core.ServiceBus
{
    using System;
    using System.Linq;
    using System.Text.Json;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>
    ///   Builds the loggable outgoing-message text: the typed message body serialized the same way 
    ///     the publisher serializes it, but with secret-named properties masked to keep plaintext credentials 
    ///     out of the logs.
    /// </summary>
    public static class MessageBodyLogText
    {
        public const string Mask = "***";
        public const string Withheld = "<message body withheld: not valid JSON>";
        public const string SerializationFailed = "<serialization failed>";

        /// <summary>
        /// Names match by case-insensitive substring, so "DbPassword", "AccessToken" and also
        /// "TokenCount" are all masked.
        /// </summary>
        private static readonly string[] SecretNameFragments =
        {
            "password", "passwd", "pwd", "secret", "accesskey", "connectionstring", "apikey", "token"
        };

        /// <summary>
        ///   The serialized body with every secret-named property's value replaced by <see cref="Mask"/>;
        ///   <see cref="SerializationFailed"/> when there is no body (serializing it threw) and
        ///   <see cref="Withheld"/> when the text is not JSON.
        /// </summary>
        public static string ForLog(string serializedMessageBody)
        {
            // Null means serializing the body threw, not that the body was empty.
            if (serializedMessageBody == null)
            {
                return SerializationFailed;
            }

            JToken body;
            try
            {
                body = JToken.Parse(serializedMessageBody);
            }
            catch (JsonReaderException)
            {
                return Withheld;
            }

            // The list is materialised first because replacing values while walking Descendants
            // would break the enumeration. Matches are masked at any depth, and an object or array
            // value is replaced whole. A scalar root has no properties, so nothing is masked.
            foreach (var secret in (body as JContainer)?.Descendants().OfType<JProperty>().Where(p => IsSecretName(p.Name)).ToList() ?? new List<JProperty>())
            {
                secret.Value = Mask;
            }
            // Indented output differs in whitespace from the text on the wire.
            return body.ToString(Formatting.Indented);
        }

        private static bool IsSecretName(string propertyName) =>
            SecretNameFragments.Any(fragment => propertyName.Contains(fragment, StringComparison.OrdinalIgnoreCase));
    }
}
