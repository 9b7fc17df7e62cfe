/*
 * Derives a heartbeat's live state: a missing last-seen time wins over Closed, and Closed wins
 * over staleness.
 */
namespace MitaVio.Core;

public sealed record InspectorHeartbeat(string SessionKey, string Inspector, string LoginName, string MachineName, string Activity, string Workspace, string Tool, DateTime? StartedDate, DateTime? LastSeenDate, bool Closed)
{
    public string LiveState(DateTime now)
    {
        if (LastSeenDate is not { } seen) return "Unknown";
        if (Closed) return "Offline";
        // Seconds are truncated before subtracting, so a 90-second gap stays Online and 91 is
        // Stale, as is a time over 30s ahead.
        if (seen > now.AddSeconds(30) || now.Ticks / TimeSpan.TicksPerSecond - seen.Ticks / TimeSpan.TicksPerSecond > 90) return "Stale";
        return "Online";
    }
}
