/*
 * Checks how task parameter types fill defaults from loose dictionaries and refuse missing
 * required values, how the email server password is encrypted with a caller-given key, which queue
 * and topic names the messaging configurations derive, and how message bodies are masked before
 * logging. Key is a 32-character AES key that the email parameters accept; a short key is refused.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TELTATRO.Messaging.Core.Notifications;
using TELTATRO.Messaging.Core.ServiceBus;
using TELTATRO.Messaging.Core.ServiceBus.Configuration;
using TELTATRO.Messaging.Core.Workflow.BuilderExtensions.Model.Parts;
using TELTATRO.Messaging.Core.Workflow.Parameters;

namespace TELTATRO.Messaging.Tests.Core;

public class ParametersAndNamingTests
{
    private const string Key = "0123456789abcdef0123456789abcdef";

    [Fact]
    public void TaskParametersFromDictionariesFillTheirDefaultsAndRefuseMissingRequiredValues()
    {
        // No command name is given, so Upsert is the default; Data arrives as a JSON string and is
        // parsed, so its integer 7 comes back as a long.
        var crud = CRUDTaskParameters.Create(new Dictionary<string, object> { ["DataStoreName"] = "S", ["DataListName"] = "L", ["Data"] = "{\"No\":7}" }, null);
        Assert.Equal(("Upsert", 7L), (crud.CommandName, (long)crud.Data["No"]));

        // Empty JSON objects are enough for both sources; the tenant code is trimmed and copied
        // into the document source's Group.
        var buildAndSend = BuildDocumentAndSendEmailTaskParameters.Create(new Dictionary<string, object>
        {
            ["TenantCode"] = " ACME ", ["DocumentParametersSource"] = new JObject(), ["EmailParametersSource"] = new JObject(),
        });
        Assert.Equal(("ACME", "ACME"), (buildAndSend.TenantCode, buildAndSend.DocumentParametersSource.Group));

        // Each call lacks one required value (Data, the sources, the custom parameters, the ETL
        // job values) and gets ArgumentNullException, not a half-built object.
        Assert.Throws<ArgumentNullException>(() => CRUDTaskParameters.Create(new Dictionary<string, object> { ["DataStoreName"] = "S", ["DataListName"] = "L" }, null));
        Assert.Throws<ArgumentNullException>(() => BuildDocumentAndSendEmailTaskParameters.Create(new Dictionary<string, object> { ["TenantCode"] = "ACME" }));
        Assert.Throws<ArgumentNullException>(() => CustomCommandTaskParameters.Create(new Dictionary<string, object>(), "Do", null));
        Assert.Throws<ArgumentNullException>(() => ETLTaskParameters.Create(new Dictionary<string, object>()));
    }

    [Fact]
    public void EmailServerPasswordIsEncryptedWithTheKeyAndDecryptsBack()
    {
        // The attachments arrive as one JSON string, and the password as plain text together with
        // the key that encrypts it.
        var email = EmailTaskParameters.Create(new Dictionary<string, object>
        {
            ["TenantCode"] = "ACME", ["ToAddress"] = "a@b", ["Subject"] = "S", ["Content"] = "C",
            ["EmailServerPassword"] = "s3cret", ["AesEncryptionKey"] = Key,
            ["AttachmentsJSON"] = JsonConvert.SerializeObject(new[] { new EmailTaskAttachment { AttachmentFileName = "a.pdf" } }),
        }, "SendEmail");

        Assert.True(email.HaveEmailServerPassword);
        // Only the encrypted form is kept, and decrypting with the same key gives back the
        // original text.
        Assert.NotEqual("s3cret", email.EncryptedEmailServerPassword);
        Assert.Equal("s3cret", email.GetDecryptedEmailServerPassword(Key));
        Assert.Equal("a.pdf", email.GetAssignedEmailTaskAttachments().Single().AttachmentFileName);
    }

    [Fact]
    public void EmailParametersRefuseAShortKeyAndMissingRequiredValues()
    {
        // A key that is too short is refused with ArgumentException when a password has to be
        // encrypted; a missing subject gives ArgumentNullException.
        Assert.Throws<ArgumentException>(() => EmailTaskParameters.Create("SendEmail", "ACME", null, "a@b", "S", "C", null, null, null, emailServerPassword: "p", aesEncryptionKey: "short"));
        Assert.Throws<ArgumentNullException>(() => EmailTaskParameters.Create("SendEmail", "ACME", null, "a@b", null, "C", null, null, null));
        var withoutPasswordOrAttachments = EmailTaskParameters.Create("SendEmail", "ACME", null, "a@b", "S", "C", null, null, null);
        Assert.False(withoutPasswordOrAttachments.HaveEmailServerPassword);
        // With no attachments the list is empty rather than null.
        Assert.Empty(withoutPasswordOrAttachments.GetAssignedEmailTaskAttachments());
    }

    [Fact]
    public void QueueAndTopicNamesForServicesAndChannels()
    {
        var routingSlip = new KnownServiceQueueMessagingConfiguration(KnownService.DocumentBuilder, true);
        // The routing-slip flag adds -rs- to the lowercased service name before -inbox and
        // -outbox.
        Assert.Equal(("documentbuilder-rs-inbox", "documentbuilder-rs-outbox"), (routingSlip.InboxName, routingSlip.OutboxName));
        var plain = new QueueMessagingConfiguration("Billing", false);
        // A plain queue configuration publishes to the inbox and subscribes to the outbox.
        Assert.Equal(("billing-inbox", "billing-outbox", MessageExchangeType.Queue), (plain.MessageExchangePublishersChannelName, plain.MessageExchangeSubscribersChannelName, plain.MessageExchangeType));

        var topic = new KnownServiceTopicMessagingConfiguration(KnownService.NotificationChannel, "shell-1");
        // For a known-service topic the topic is the lowercased service name, and the subscription
        // name is passed through unchanged.
        Assert.Equal(("notificationchannel", "shell-1", MessageExchangeType.Topic), (topic.TopicName, topic.MessageExchangeSubscribersChannelName, topic.MessageExchangeType));
        var notifications = new NotificationTopicMessagingConfiguration(" CRUD ", " Audit ");
        // Both parts are trimmed and lowercased, and the topic gets -notifications added.
        Assert.Equal(("crud-notifications", "audit"), (notifications.TopicName, notifications.DurableSubscriptionName));
    }

    [Fact]
    public void LogTextMasksSecretsAndWithholdsWhatIsNotJson()
    {
        // Secret-looking keys are masked at any depth while other values are kept, so the log
        // still shows the message's shape.
        var logged = JObject.Parse(MessageBodyLogText.ForLog("{\"User\":\"jo\",\"Inner\":{\"EmailServerPassword\":\"p\",\"ApiKey\":\"k\"},\"AccessToken\":\"t\"}"));

        Assert.Equal("jo", (string)logged["User"]);
        Assert.Equal(new[] { MessageBodyLogText.Mask, MessageBodyLogText.Mask, MessageBodyLogText.Mask },
            new[] { (string)logged["Inner"]["EmailServerPassword"], (string)logged["Inner"]["ApiKey"], (string)logged["AccessToken"] });
        // Text that is not JSON is withheld whole, since no secret field can be found in it.
        Assert.Equal(MessageBodyLogText.Withheld, MessageBodyLogText.ForLog("password=p"));
        // A null body produces the SerializationFailed marker rather than an exception.
        Assert.Equal(MessageBodyLogText.SerializationFailed, new string[] { null }.Select(MessageBodyLogText.ForLog).Single());
    }
}
