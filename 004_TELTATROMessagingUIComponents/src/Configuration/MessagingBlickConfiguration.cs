namespace TELTATRO.Messaging.UI.Components.Configuration;

/// <summary>
/// The messaging blick's own settings.
/// </summary>
public sealed class MessagingBlickConfiguration
{
    /// <summary>
    /// The <c>appsettings</c> section this options class binds against.
    /// </summary>
    public const string SectionName = "MessagingBlick";

    public string TenantCode { get; set; } = string.Empty;

    /// <summary>
    /// Used unchanged when the MessagingBlick section sets no path.
    /// </summary>
    public string NotificationHubPath { get; set; } = "/b3-notification-hub";

    public string SyncfusionLicenseKey { get; set; } = string.Empty;
}
