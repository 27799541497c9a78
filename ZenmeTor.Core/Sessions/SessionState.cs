/*
 * Eight lifecycle stages reported by IConnectionSession.State and its StateChanged event.
 */
namespace ZenmeTor.Core.Sessions;

public enum SessionState
{
    Created,
    Connecting,
    Connected,
    Reconnecting,
    Suspended,
    Disconnecting,
    Disconnected,
    Failed
}
