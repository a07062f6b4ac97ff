/*
 * Declares an empty SignalR hub class with no methods of its own.
 */
using Microsoft.AspNetCore.SignalR;

namespace TELTATRO.Messaging.UI.Components.Notifications
{
    internal class NotificationHub : Hub
    {
    }
}
