using TELTATRO.Messaging.Core.Workflow.Tasks;
using TELTATRO.Messaging.UI.Components.Model;
using Humanizer;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TELTATRO.Messaging.UI.Components;

/// <summary>
/// A slide-out panel that lists notifications newest first. It is always rendered, and CSS shows or
/// hides it.
/// </summary>
public class NotificationListPanel : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// The hidden state delays visibility by 0.6s, longer than the 0.3s slide, so the panel
    /// finishes sliding out before it disappears.
    /// </summary>
    private const string PanelStyles = @"<style type=""text/css"">
    .b3-notification-panel {
    visibility: hidden;
    transition: visibility 0s 0.6s;
    }

    .b3-notification-panel.b3-notification-panel_is-visible {
    visibility: visible;
    transition: visibility 0s 0s;
    }

    .b3-notification-panel__header {
    }

    .b3-notification-panel__container {
    position: fixed;
    width: 400px;
    height: 100%;
    top: 0;
    transition: transform 0.3s 0s;
    background: #fff;
    z-index: 100000;
    }

    .b3-notification-panel_from-right .b3-notification-panel__container {
    right: 0;
    transform: translate3d(100%, 0, 0);
    }

    .b3-notification-panel_from-left .b3-notification-panel__container {
    left: 0;
    transform: translate3d(-100%, 0, 0);
    }

    .b3-notification-panel_is-visible .b3-notification-panel__container {
    transform: translate3d(0, 0, 0);
    transition-delay: 0s;
    }
</style>";

    /// <summary>
    /// New entries go at index 0, so the newest are shown first. This is the reverse of the cache,
    /// which appends.
    /// </summary>
    private List<UiNotification> _notifications = [];

    private bool _isOpened;

    private Timer? _timer = null;

    public event EventHandler? PanelClosed;

    /// <summary>
    /// Indicates whether the panel is currently expanded and visible to the user.
    /// </summary>
    public bool IsOpened => _isOpened;

    /// <summary>
    /// Expands the panel by setting <see cref="IsOpened"/> to true and triggering a re-render.
    /// </summary>
    public void Open()
    {
        _isOpened = true;
        // Open calls StateHasChanged directly, so it must be called on the renderer's dispatcher,
        // not from a background thread.
        StateHasChanged();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // Only the is-visible class changes when the panel opens or closes, so the CSS transition
        // runs instead of the DOM being rebuilt.
        builder.AddAttribute(1, "class", "b3-notification-panel b3-notification-panel_from-right " + (_isOpened ? "b3-notification-panel_is-visible" : ""));

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "b3-notification-panel__container shadow p-3 text-body d-flex flex-column");

        builder.OpenElement(4, "header");
        builder.AddAttribute(5, "class", "b3-notification-panel__header d-flex justify-content-between align-items-center");
        builder.AddMarkupContent(6, "<h2 class=\"h4\">Notifications</h2>");
        builder.OpenElement(7, "span");
        builder.OpenElement(8, "button");
        builder.AddAttribute(9, "type", "button");
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddAttribute(11, "class", "b3-notification-panel__close border-0 bg-transparent");
        builder.AddMarkupContent(12, "<i class=\"fa fa-times\"></i>");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "b3-notification-panel__content");
        builder.AddAttribute(15, "style", "overflow: auto");
        builder.OpenElement(16, "ul");
        builder.AddAttribute(17, "class", "list-group list-group-flush");

        // Every list item reuses the same sequence numbers; without @key, Blazor matches items by
        // position when the list changes.
        foreach (var notification in _notifications)
        {
            builder.OpenElement(18, "li");
            builder.AddAttribute(19, "class", "list-group-item");

            // A status other than these three gets no icon and shows only the text.
            if (notification.TaskStatus == WorkflowTaskStatus.InProgress)
                builder.AddMarkupContent(20, "<span class=\"pr-2\"><i class=\"fas fa-circle-notch fa-spin\"></i></span>");
            else if (notification.TaskStatus == WorkflowTaskStatus.Success)
                builder.AddMarkupContent(21, "<span class=\"pr-2 text-success\"><i class=\"fas fa-check-circle\"></i></span>");
            else if (notification.TaskStatus == WorkflowTaskStatus.Failure)
                builder.AddMarkupContent(22, "<span class=\"pr-2 text-warning\"><i class=\"fas fa-exclamation-triangle\"></i></span>");

            builder.OpenElement(23, "span");
            builder.AddContent(24, notification.NotificationSagaName);
            builder.CloseElement();
            builder.AddMarkupContent(25, "<br>");

            builder.OpenElement(26, "span");
            builder.AddAttribute(27, "class", "small");
            builder.AddContent(28, notification.Message);
            builder.CloseElement();
            builder.AddMarkupContent(29, "<br>");

            builder.OpenElement(30, "span");
            builder.AddAttribute(31, "class", "small text-muted");
            builder.AddContent(32, GetTimeAgoText(notification.DateCreated));
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The style block is rendered inside each panel instance, after the panel markup.
        builder.AddMarkupContent(33, PanelStyles);
    }

    protected override void OnAfterRender(bool firstRender)
    {
        // The timer starts only after the first render, so there is no refresh before the
        // component is attached.
        if (firstRender)
        {
            StartRefreshUI();
        }
    }

    /// <summary>
    /// Inserts a notification at the top of the list so the most recent update appears first.
    /// If a notification with the same UID already exists (e.g. the same task transitions through
    /// statuses), the existing entry is replaced rather than duplicated.
    /// </summary>
    /// <param name="notification">The notification to display or update in the panel list.</param>
    public async Task PrependNotification(UiNotification notification)
    {
        // InvokeAsync runs the change and the re-render on the renderer's dispatcher, so callers on
        // other threads, such as SignalR handlers, can call this method while the list renders.
        await InvokeAsync(() =>
        {
            // Matching by Uid means a task moving from InProgress to Success keeps its place in the
            // list rather than moving to the top.
            var indexOfExistingNotification = _notifications.FindIndex(q => q.Uid == notification.Uid);

            if (indexOfExistingNotification == -1)
                _notifications.Insert(0, notification);
            else
                _notifications[indexOfExistingNotification] = notification;

            StateHasChanged();
        });
    }

    /// <summary>
    /// Closes the panel by setting <see cref="IsOpened"/> to false and raises <see cref="PanelClosed"/>.
    /// The panel remains mounted in the DOM and slides out off-screen via CSS transition.
    /// </summary>
    private void Close()
    {
        // No StateHasChanged is needed here, because a Blazor event callback re-renders the
        // component after it runs.
        _isOpened = false;
        // Listeners run before that re-render, so they see IsOpened already set to false.
        PanelClosed?.Invoke(this, EventArgs.Empty);
    }

    private string GetTimeAgoText(DateTime date)
    {
        // DateCreated is set from UtcNow, so the gap is measured in UTC. Anything up to one minute
        // old shows a fixed phrase.
        if ((DateTime.UtcNow - date).TotalMinutes <= 1)
            return "less than a minute ago";

        // Humanizer gives relative text such as "5 minutes ago".
        return date.Humanize();
    }

    /// <summary>
    /// Starts a background timer that re-renders the component every 10 seconds so that
    /// relative timestamps (e.g. "less than a minute ago") update without a user interaction.
    /// </summary>
    private void StartRefreshUI()
    {
        // A 10,000 ms period: the first tick is 10 seconds after start, then one every 10 seconds.
        var period = 10000;
        TimerCallback refresh = _ =>
        {
            // The timer fires on a thread-pool thread, so the re-render is sent through
            // InvokeAsync.
            InvokeAsync(StateHasChanged);
        };

        _timer = new Timer(refresh, null, period, period);
    }

    /// <summary>
    /// Clears event subscriptions, stops the background refresh timer, and removes all notifications
    /// from memory so the panel can be safely removed from the DOM.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Clearing the event first means no listener is called during or after disposal.
        PanelClosed = null;

        if (_timer != null)
        {
            // Disposing the timer stops later ticks from calling StateHasChanged on a disposed
            // component.
            await _timer.DisposeAsync();
            _timer = null;
        }

        _notifications.Clear();
    }
}
