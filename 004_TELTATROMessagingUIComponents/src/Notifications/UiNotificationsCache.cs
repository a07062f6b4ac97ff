using TELTATRO.Messaging.UI.Components.Model;
using Microsoft.Extensions.Caching.Memory;

namespace TELTATRO.Messaging.UI.Components.Notifications;

/// <summary>
/// In-memory sliding-expiry cache that stores recent UI notifications so that
/// freshly loaded Blazor page components can display notifications that arrived
/// before the component was mounted.
/// </summary>
internal class UiNotificationsCache
{
    /// <summary>
    /// One cache key holds the whole list, so all notifications expire together rather than one by
    /// one.
    /// </summary>
    private const string CacheKey = "b3-ui-notifications";

    private readonly IMemoryCache _cache;
    private readonly object _lock = new();

    /// <param name="memoryCache">ASP.NET Core in-memory cache instance used to store the notification list.</param>
    public UiNotificationsCache(IMemoryCache memoryCache)
    {
        _cache = memoryCache;
    }

    /// <summary>
    /// Adds or replaces a notification in the cache. If a notification with the same UID already
    /// exists it is replaced in-place; otherwise the new notification is appended.
    /// </summary>
    /// <param name="notification">Notification to cache.</param>
    public void CacheNotification(UiNotification notification)
    {
        // The read-modify-write runs under a lock, on a copy, so two calls at the same moment keep
        // both updates and a reader enumerating the stored list never sees it change.
        lock (_lock)
        {
            var cachedNotifications = new List<UiNotification>(GetCachedNotifications());
            var indexOfExistingNotification = cachedNotifications.FindIndex(q => q.Uid == notification.Uid);

            // Updates keep the entry's original position, and new entries are appended, so the cached
            // list stays in order of first arrival.
            if (indexOfExistingNotification == -1)
                cachedNotifications.Add(notification);
            else
                cachedNotifications[indexOfExistingNotification] = notification;

            // Writing the list back also resets the sliding expiry, so the history lives as long as
            // notifications keep arriving.
            CacheNotifications(cachedNotifications);
        }
    }

    /// <summary>
    /// Returns the cached notification list, or an empty list if nothing has been cached yet.
    /// </summary>
    public List<UiNotification> GetCachedNotifications()
    {
        // Returns the same list object that is stored in the cache, not a copy, so callers that
        // change it change the cached history until the next notification replaces it.
        var cachedNotifications = _cache.Get(CacheKey) as List<UiNotification>;

        // When nothing is cached this is a new, empty list that is not stored until
        // CacheNotification writes it back.
        return cachedNotifications ?? new List<UiNotification>();
    }

    /// <summary>
    /// Overwrites the full notification list in cache, applying a 30-minute sliding expiry.
    /// </summary>
    /// <param name="notifications">The complete list of notifications to store.</param>
    private void CacheNotifications(List<UiNotification> notifications)
    {
        // With a 30-minute sliding expiry, the history is dropped only after 30 minutes with no
        // new notification.
        _cache.Set(CacheKey,
                   notifications,
                   new MemoryCacheEntryOptions().SetSlidingExpiration(TimeSpan.FromMinutes(30)));
    }
}
