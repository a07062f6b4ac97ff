using System;
using System.Collections.Generic;
using System.Linq;
using TELTATRO.Messaging.Core.Exceptions;
using TELTATRO.Messaging.Core.ServiceBus;

namespace TELTATRO.Messaging.Core.Notifications;

/// <summary>
/// The open envelope for a context notification: an identity that names the affected
/// aggregate and whose state changed, plus a type-specific <see cref="Payload"/>.
/// </summary>
/// <remarks>
/// <para>
/// Constructed fluently: <c>new ContextNotification { SourceContext = "contract-policy",
/// NotificationType = "PolicyStateChanged", TenantCode = "...", OccurredUtc = ... }</c>.
/// </para>
/// <para>
/// The six fields here are the identity envelope every notification carries.
/// </para>
/// </remarks>
public class ContextNotification : IProvideMessageProperties
{
    /// <summary>
    /// The envelope shape version a freshly built notification carries.
    /// </summary>
    public const int DefaultSchemaVersion = 1;

    /// <summary>
    /// Dots inside a segment become "-", so the routing key always splits into exactly three
    /// segments.
    /// </summary>
    private const string RoutingKeySeparator = ".";

    /// <summary>
    /// Identifier of this notification.
    /// </summary>
    public Guid NotificationID { get; set; } = Guid.NewGuid();

    /// <summary>
    /// The producing context, and the first segment of the routing key.
    /// </summary>
    public string SourceContext { get; set; }

    /// <summary>
    /// What happened for the affected aggregate, and the second segment of the routing key.
    /// </summary>
    public string NotificationType { get; set; }

    /// <summary>
    /// The tenant the affected aggregate belongs to, and the third segment of the routing key.
    /// </summary>
    public string TenantCode { get; set; }

    /// <summary>
    /// When the underlying change actually occurred in the domain.
    /// </summary>
    public DateTime OccurredUtc { get; set; }

    /// <summary>
    /// The shape version of this envelope. Defaults to
    /// <see cref="DefaultSchemaVersion"/>.
    /// </summary>
    public int SchemaVersion { get; set; } = DefaultSchemaVersion;

    /// <summary>
    /// Type-specific, free-form content. Missing keys/nulls are carried as supplied; the
    /// envelope contract is the six fields, not the contents of the payload.
    /// </summary>
    public IDictionary<string, dynamic> Payload { get; set; } = new Dictionary<string, dynamic>();

    /// <summary>
    /// Builds a notification envelope with the default schema version.
    /// </summary>
    public static ContextNotification For(string sourceContext, string notificationType,
        string tenantCode, IDictionary<string, dynamic> payload, DateTime occurredUtc, int schemaVersion = DefaultSchemaVersion)
    {
        // Fields are taken as given and checked only in ValidateForPublish. A null payload becomes
        // an empty dictionary, and NotificationID gets a fresh Guid.
        return new ContextNotification
        {
            SourceContext = sourceContext,
            NotificationType = notificationType,
            TenantCode = tenantCode,
            Payload = payload ?? new Dictionary<string, dynamic>(),
            OccurredUtc = occurredUtc,
            SchemaVersion = schemaVersion
        };
    }

    /// <summary>
    /// The identity-envelope properties, mapped onto the transport message properties so the
    /// consumers decode without loading the whole body.
    /// </summary>
    public IDictionary<string, dynamic> GetMessageProperties()
    {
        // A new dictionary on each call. OccurredUtc and Payload are not mapped, and
        // NotificationID is sent as a string.
        return new Dictionary<string, dynamic>
        {
            ["SourceContext"] = SourceContext,
            ["NotificationType"] = NotificationType,
            ["TenantCode"] = TenantCode,
            ["SchemaVersion"] = SchemaVersion,
            ["NotificationID"] = NotificationID.ToString()
        };
    }

    /// <summary>
    /// The routing key the notification is published under:
    /// <c>{SourceContext}.{NotificationType}.{TenantCode}</c>, each segment normalised (trimmed,
    /// dots replaced, lower-cased), so two segments never collide through stray spaces or dots inside them.
    /// </summary>
    public string MessageRoutingKey
    {
        get
        {
            // Segment order is fixed. A blank segment stays as an empty slot, e.g.
            // ("Contract.Policy", "", " ACME ") gives "contract-policy..acme".
            var segments = new[] { SourceContext, NotificationType, TenantCode }.Select(ToRoutingKeySegment);
            return string.Join(RoutingKeySeparator, segments);
        }
    }

    /// <summary>
    /// Fail-closed check invoked at the external-publish boundary: the identity
    /// envelope must identify the affected aggregate. Throws
    /// <see cref="ContextNotificationNotValidException"/> when any of SourceContext, NotificationType, TenantCode (and OccurredUtc)
    /// is missing, and the notification is never published.
    /// </summary>
    public void ValidateForPublish()
    {
        // Every gap is gathered before throwing, so one exception names all missing fields at
        // once.
        var missingFields = new List<string>();
        if (string.IsNullOrWhiteSpace(SourceContext)) { missingFields.Add(nameof(SourceContext)); }

        if (string.IsNullOrWhiteSpace(NotificationType)) { missingFields.Add(nameof(NotificationType)); }

        if (string.IsNullOrWhiteSpace(TenantCode)) { missingFields.Add(nameof(TenantCode)); }

        // DateTime equality compares ticks only, so MinValue counts as missing whatever its Kind.
        if (OccurredUtc == default) { missingFields.Add(nameof(OccurredUtc)); }

        if (missingFields.Count > 0)
        {
            throw new ContextNotificationNotValidException(missingFields, NotificationID);
        }
    }

    /// <summary>
    /// Whitespace-only input gives an empty segment. Invariant lower-casing keeps the key the same
    /// on any server culture.
    /// </summary>
    private static string ToRoutingKeySegment(string value) =>
        string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim().Replace(RoutingKeySeparator, "-").ToLowerInvariant();
}
