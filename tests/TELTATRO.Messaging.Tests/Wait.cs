namespace TELTATRO.Messaging.Tests;

/// <summary>Waits for what a transport delivers in the background.</summary>
public static class Wait
{
    public static async Task Until(Func<bool> done, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Nothing arrived in time.");
            await Task.Delay(20);
        }
    }
}
