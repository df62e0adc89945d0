/*
 * Abstracts a live session: its id, active state and permissions, incoming-data and end events,
 * and sending data.
 */
namespace Zalvivio.Remote.Core;

public interface ISessionChannel
{
    bool Active { get; }
    string SessionId { get; }
    PermissionSet Permissions { get; }
    event Action<SessionData>? Data;
    event Action? Ended;
    Task SendDataAsync(SessionData data, string? expectedSession = null);
}
