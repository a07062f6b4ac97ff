/*
 * Renders a notification button together with a notification list panel and a toast list, and
 * feeds both from a SignalR hub connection. After the first render, once the child references are
 * captured, it connects to the hub, subscribes to the panel's close event and loads cached
 * notifications into the panel oldest first. A notification, live or cached, reaches the panel
 * only when its target matches the current tenant or user. Live ones also light the button and,
 * while the panel is closed, show a toast. Clicking the button clears the highlight, hides the
 * toasts and opens the panel, and DisposeAsync tears all of this down once.
 */
using TELTATRO.Messaging.UI.Components.Model;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.SignalR.Client;
using System;
using System.Linq;

namespace TELTATRO.Messaging.UI.Components.Notifications
{
    [Obsolete("Use the NotificationIconButton in TELTATRO.UserNotification instead (note: it might need updating too)")]
    public class NotificationIconButton : ComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// Created on the first render and set back to null on disposal.
        /// </summary>
        private HubConnection notificationsHubConnection;

        /// <summary>
        /// Drives the highlight style of the button; set by matching live notifications and cleared
        /// by a click or by the panel closing.
        /// </summary>
        private bool hasRecentNotifications = false;

        /// <summary>
        /// Kept in a field so the very same delegate instance can be unsubscribed from PanelClosed
        /// on disposal.
        /// </summary>
        private readonly EventHandler _panelClosedHandler;

        private bool _isDisposed = false;

        public NotificationIconButton()
        {
            _isDisposed = false;
            // Runs when the panel closes: clears the highlight and asks for a re-render, since the
            // change comes from another component's event.
            _panelClosedHandler = (sender, e) => { hasRecentNotifications = false; StateHasChanged(); };
        }

        [Inject]
        private AuthenticationStateProvider AuthenticationStateProvider { get; set; }

        [Inject]
        private UiNotificationsCache UiNotificationsCache { get; set; }

        [Inject]
        private NavigationManager NavigationManager { get; set; }

        [Parameter]
        public string ButtonClass { get; set; }

        [Parameter]
        public string CurrentTenantCode { get; set; }

        [Parameter]
        public string CurrentUserID { get; set; }

        [Parameter]
        public string ButtonHtml { get; set; }

        /// <summary>
        /// Filled by the reference capture in BuildRenderTree, so this and the toast list reference
        /// stay null until the first render has completed.
        /// </summary>
        NotificationListPanel notificationListPanel { get; set; }

        NotificationToastList notificationToastList { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "class", ButtonClass);
            // An empty style when nothing is recent removes the highlight colour.
            builder.AddAttribute(2, "style", hasRecentNotifications ? "color:#ffc107!important" : "");
            builder.AddAttribute(3, "type", "button");
            builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowNotifications));
            // ButtonHtml is added as raw HTML rather than as encoded text.
            builder.AddContent(5, (MarkupString)ButtonHtml);
            builder.CloseElement();

            builder.OpenComponent<NotificationListPanel>(6);
            builder.AddComponentReferenceCapture(7, panel => notificationListPanel = (NotificationListPanel)panel);
            builder.CloseComponent();

            builder.OpenComponent<NotificationToastList>(8);
            // Places the toast list at a fixed offset from the top right corner, above content
            // with a lower z-index.
            builder.AddAttribute(9, "PositionTop", "65px");
            builder.AddAttribute(10, "PositionRight", "20px");
            builder.AddAttribute(11, "ZIndex", 1);
            builder.AddComponentReferenceCapture(12, toastList => notificationToastList = (NotificationToastList)toastList);
            builder.CloseComponent();
        }

        private void ShowNotifications()
        {
            hasRecentNotifications = false;
            // Both references are set by now, because the button can only be clicked after a
            // render.
            notificationToastList.HideAllNotifications();
            notificationListPanel.Open();
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // The setup runs only once; later renders do nothing here.
            if (firstRender)
            {
                notificationsHubConnection = new HubConnectionBuilder()
                .WithUrl(NavigationManager.ToAbsoluteUri("/b3-notification-hub"))
                .Build();

                // The handler is registered before StartAsync, so messages arriving right after
                // the connection opens already have a handler.
                notificationsHubConnection.On<UiNotification>("NewNotification", async notification =>
                {
                    // Hub callbacks arrive off the renderer's context, so the work is marshalled
                    // through InvokeAsync before it touches component state or calls
                    // StateHasChanged.
                    await InvokeAsync(async () =>
                    {
                        if (await PrependNotificationToPanelIfNeeded(notification))
                        {
                            hasRecentNotifications = true;

                            // A toast is shown only while the panel is closed. Notifications not
                            // aimed at this user or tenant are dropped entirely. The toast's
                            // auto-close wait is not awaited, so it holds up neither this render
                            // nor the hub's next messages.
                            if (!notificationListPanel.IsOpened)
                            {
                                _ = notificationToastList.PrependNotification(notification);
                            }

                            StateHasChanged();
                        }
                    });
                });

                await notificationsHubConnection.StartAsync();

                // Subscribed here rather than in the constructor because the panel reference
                // exists only after the first render.
                notificationListPanel.PanelClosed += _panelClosedHandler;

                // Cached notifications go to the panel only: they neither light the button nor
                // raise toasts.
                var cachedNotifications = UiNotificationsCache.GetCachedNotifications();

                // This will order by older to newest and PrependNotification will add in the top always
                foreach (var notification in cachedNotifications.OrderBy(q => q.DateCreated))
                {
                    await PrependNotificationToPanelIfNeeded(notification);
                }

                // This allows the render of the component after the latests added cached notifications. The rest of notifications will be added via event using signalr hub. 
                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// Returns true only when the notification was added to the panel. A null target is
        /// rejected. A tenant target must equal CurrentTenantCode after trimming, so a code of '
        /// ABC ' matches a target of 'ABC', though the target itself is not trimmed. A user target
        /// must equal CurrentUserID exactly.
        /// </summary>
        private async Task<bool> PrependNotificationToPanelIfNeeded(UiNotification notification)
        {
            var target = notification.NotificationTarget;

            bool prependedNotification = false;

            if(target != null && ((target.TargetType == Core.Workflow.SagaNotificationTargetType.Tenant && target.Target == CurrentTenantCode?.Trim()) ||
                target.TargetType == Core.Workflow.SagaNotificationTargetType.User && target.Target == CurrentUserID))
            {
                await notificationListPanel.PrependNotification(notification);

                prependedNotification = true;

            }

            return prependedNotification;
        }

        public async ValueTask DisposeAsync()
        {
            // The flag makes a second call a no-op. The hub connection is disposed first, so it
            // stops delivering messages before the panel and toast list it writes to are disposed.
            if (!_isDisposed)
            {
                if (notificationsHubConnection is not null)
                {
                    await notificationsHubConnection.DisposeAsync();
                    notificationsHubConnection = null;
                }

                if (notificationListPanel != null)
                {
                    // Unsubscribed before the panel is disposed, so the panel's event no longer
                    // points back at this component.
                    notificationListPanel.PanelClosed -= _panelClosedHandler;
                    await notificationListPanel.DisposeAsync();
                    notificationListPanel = null;
                }

                if (notificationToastList != null)
                {
                    await notificationToastList.DisposeAsync();
                    notificationToastList = null;
                }

                hasRecentNotifications = false;
                
                _isDisposed = true;
            }
        }
    }
}
