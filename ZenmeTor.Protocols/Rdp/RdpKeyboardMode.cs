namespace ZenmeTor.Protocols.Rdp;

/// <summary>
/// Destination des combinaisons de touches Windows ; les valeurs sont celles de KeyboardHookMode.
/// </summary>
public enum RdpKeyboardMode
{
    Local = 0,
    Remote = 1,
    FullScreenOnly = 2,
}
