/*
 * Carries one saga task notification for the UI; the full constructor fills every field and stamps
 * a fresh Id and UTC creation time.
 */
using System;
using TELTATRO.Messaging.Core.Workflow;
using TELTATRO.Messaging.Core.Workflow.Tasks;

namespace TELTATRO.Messaging.UI.Components.Model;

public class UiNotification
{
    /// <summary>
    /// Whether the notification is a Success, Failed or General notification
    /// </summary>
    public SagaNotificationTarget NotificationTarget { get; set; }

    public string Message { get; set; }

    public DateTime DateCreated { get; set; }

    public Guid Id { get; set; }

    /// <summary>
    /// Repeated updates for one item share this Uid and replace each other in lists, while Id
    /// differs per instance.
    /// </summary>
    public string Uid { get; set; }

    public string NotificationSagaName { get; set; }

    public WorkflowTaskStatus TaskStatus { get; set; }

    /// <summary>
    /// Leaves strings null, Id empty and DateCreated at its default, so every value comes from
    /// property setters.
    /// </summary>
    public UiNotification()
    {
    }

    public UiNotification(string notificationUniqueId, string notificationSagaName, WorkflowTaskStatus taskStatus, SagaNotificationTarget notificationTarget, string notificationMessage)
    {
        TaskStatus = taskStatus;
        NotificationTarget = notificationTarget;
        Message = notificationMessage;
        Uid = notificationUniqueId;
        NotificationSagaName = notificationSagaName;
        Id = Guid.NewGuid();
        DateCreated = DateTime.UtcNow;
    }
}
