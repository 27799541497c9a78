/*
 * Optional full-screen toggle a session can offer, gated by CanToggleFullScreen.
 */
namespace ZenmeTor.Core.Sessions;

public interface IFullScreenSession
{
    bool CanToggleFullScreen { get; }
    void ToggleFullScreen();
}
