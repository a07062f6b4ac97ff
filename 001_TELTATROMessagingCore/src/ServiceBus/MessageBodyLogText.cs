namespace TELTATRO.Messaging.Core.ServiceBus
{
    using System;
    using System.Linq;
    using System.Text.Json;
    using Common.Json;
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

        private static readonly string[] SecretNameFragments =
        {
            "password", "passwd", "pwd", "secret", "accesskey", "connectionstring", "apikey", "token"
        };

        private static bool IsSecretName(string propertyName) =>
            SecretNameFragments.Any(fragment => propertyName.Contains(fragment, StringComparison.OrdinalIgnoreCase));
    }
}
