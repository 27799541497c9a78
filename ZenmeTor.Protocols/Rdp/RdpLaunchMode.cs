namespace ZenmeTor.Protocols.Rdp;

/// <summary>Où s'ouvre la session RDP.</summary>
public enum RdpLaunchMode
{
    /// <summary>Contrôle Bureau à distance intégré à l'onglet.</summary>
    Embedded,

    /// <summary>Client mstsc dans sa propre fenêtre.</summary>
    External,
}
