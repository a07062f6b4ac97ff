using TELTATRO.Messaging.Core.Workflow.Tasks;
using TELTATRO.Messaging.UI.Components.Model;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TELTATRO.Messaging.UI.Components;

/// <summary>
/// A stack of toasts. Status changes replace a toast in place, and final statuses close on their
/// own after 6 seconds.
/// </summary>
public class NotificationToastList : ComponentBase, IAsyncDisposable
{
    private List<UiNotification> _notifications = [];

    private CancellationTokenSource _cancellationTokenSource = new();

    [Parameter]
    public string PositionTop { get; set; }

    [Parameter]
    public string PositionRight { get; set; }

    [Parameter]
    public int ZIndex { get; set; }

    /// <summary>
    /// Holds at most one pending auto-close timer per notification Uid.
    /// </summary>
    private Dictionary<string, CancellationTokenSource> _notificationTimers = new();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // Position and z-index come straight from the parameters. An empty PositionTop or
        // PositionRight leaves that part of the style empty.
        builder.AddAttribute(1, "style", "position: fixed; top: " + PositionTop + "; right: " + PositionRight + "; z-index: " + ZIndex.ToString());
        builder.AddAttribute(2, "class", "text-body");

        foreach (var notification in _notifications)
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "toast show bg-white");
            builder.AddAttribute(5, "role", "alert");
            builder.AddAttribute(6, "aria-live", "assertive");
            builder.AddAttribute(7, "aria-atomic", "true");
            builder.AddAttribute(8, "style", "min-width: 300px");

            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "toast-header");

            if (notification.TaskStatus == WorkflowTaskStatus.InProgress)
                builder.AddMarkupContent(11, "<span class=\"pr-2\"><i class=\"fas fa-circle-notch fa-spin\"></i></span>");
            else if (notification.TaskStatus == WorkflowTaskStatus.Success)
                builder.AddMarkupContent(12, "<span class=\"pr-2 text-success\"><i class=\"fas fa-check-circle\"></i></span>");
            else if (notification.TaskStatus == WorkflowTaskStatus.Failure)
                builder.AddMarkupContent(13, "<span class=\"pr-2 text-warning\"><i class=\"fas fa-exclamation-triangle\"></i></span>");

            builder.OpenElement(14, "strong");
            builder.AddAttribute(15, "class", "mr-auto");
            builder.AddContent(16, notification.NotificationSagaName);
            builder.CloseElement();

            builder.OpenElement(17, "button");
            builder.AddAttribute(18, "type", "button");
            builder.AddAttribute(19, "class", "ml-2 close");
            builder.AddAttribute(20, "data-dismiss", "toast");
            builder.AddAttribute(21, "aria-label", "Close");
            // The lambda captures this loop's notification object, so the close button removes
            // that exact instance.
            builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CloseToast(notification)));
            builder.AddAttribute(23, "style", "outline: none");
            builder.AddMarkupContent(24, "<span aria-hidden=\"true\">&times;</span>");
            builder.CloseElement();

            builder.CloseElement();

            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "toast-body");
            builder.AddContent(27, notification.Message);
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Triggers a re-render of the toast container, making any newly added or updated notifications visible.
    /// Called externally by the parent page component after prepending a notification.
    /// </summary>
    public void Open()
    {
        StateHasChanged();
    }

    /// <summary>
    /// Removes all active notifications immediately and cancels any pending auto-dismiss timers.
    /// </summary>
    public void HideAllNotifications()
    {
        // Cancelling makes each pending PrependNotification leave its delay, and its finally block
        // then removes its own entry and disposes its source.
        foreach (var timer in _notificationTimers.Values)
        {
            timer.Cancel();
        }
        _notificationTimers.Clear();
        _notifications.Clear();
        StateHasChanged();
    }

    /// <summary>
    /// Adds a notification toast at the top of the stack. If a toast with the same UID already exists
    /// (e.g. a task moves from InProgress to Success), the existing entry is replaced and its
    /// auto-dismiss timer is cancelled and restarted. For Success and Failure notifications a 6-second
    /// countdown begins, after which the toast automatically closes.
    /// </summary>
    /// <param name="notification">The notification to display or update in the toast stack.</param>
    public async Task PrependNotification(UiNotification notification)
    {
        // Cancel existing timer for this notification
        if (_notificationTimers.TryGetValue(notification.Uid, out var existingTimer))
        {
            existingTimer.Cancel();
            _notificationTimers.Remove(notification.Uid);
        }

        if (_notifications == null) _notifications = [];

        var indexOfExistingNotification = _notifications.FindIndex(q => q.Uid == notification.Uid);

        // A notification with an existing Uid replaces the old toast in place, so it keeps its
        // position in the stack.
        if (indexOfExistingNotification == -1)
            _notifications.Insert(0, notification);
        else
            _notifications[indexOfExistingNotification] = notification;

        // The toast is shown before the delay starts, so the 6 seconds count from when it becomes
        // visible.
        await InvokeAsync(StateHasChanged);

        // Start a new timer if the status is final
        if (notification.TaskStatus is WorkflowTaskStatus.Success or WorkflowTaskStatus.Failure)
        {
            var timerCts = new CancellationTokenSource();
            _notificationTimers[notification.Uid] = timerCts;

            try
            {
                // This method does not return until the 6-second wait ends or is cancelled, so
                // callers that await it are held up for that time.
                await Task.Delay(TimeSpan.FromSeconds(6), timerCts.Token);

                await InvokeAsync(() =>
                {
                    // Contains compares by reference. If a newer instance with the same Uid has
                    // replaced this one, it is not closed here.
                    if (_notifications.Contains(notification))
                    {
                        CloseToast(notification);
                        StateHasChanged();
                    }
                });
            }
            catch (OperationCanceledException)
            {
                // Timer was canceled because status changed
            }
            finally
            {
                // Runs after both a timeout and a cancellation, and removes the entry only while it
                // is still this timer, not a newer one registered under the same Uid.
                if (_notificationTimers.GetValueOrDefault(notification.Uid) == timerCts)
                    _notificationTimers.Remove(notification.Uid);
                timerCts.Dispose();
            }
        }
    }

    /// <summary>
    /// Removes a specific notification from the visible list and cancels its auto-dismiss timer if one is running.
    /// </summary>
    /// <param name="notification">The notification to remove from the toast stack.</param>
    private void CloseToast(UiNotification notification)
    {
        // Stop timer if notification is closed manually
        if (_notificationTimers.TryGetValue(notification.Uid, out var timerCts))
        {
            // Cancelling lets the pending delay end early. The finally block in
            // PrependNotification then disposes the source.
            timerCts.Cancel();
            _notificationTimers.Remove(notification.Uid);
        }

        // After DisposeAsync, _notifications is null, and the null-conditional skips the remove.
        _notifications?.Remove(notification);
    }

    /// <summary>
    /// Cancels all background timers and clears notification collections.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // This token source is never handed to any work in this class, so cancelling it affects
        // nothing shown here.
        _cancellationTokenSource?.Cancel();

        foreach (var timer in _notificationTimers.Values)
        {
            timer.Cancel();
            // The timers are disposed here while their PrependNotification calls may still be
            // running their finally blocks.
            timer.Dispose();
        }

        _notificationTimers.Clear();

        if (_notifications != null)
        {
            _notifications.Clear();
            // Set to null so later calls see no list. PrependNotification recreates it when it is
            // called after disposal.
            _notifications = null;
        }

        _cancellationTokenSource?.Dispose();
        _cancellationTokenSource = null;
    }
}
