namespace ZenmeTor.Protocols.Rdp;

/// <summary>Usage de la passerelle RD Gateway ; les valeurs sont celles de GatewayUsageMethod.</summary>
public enum RdpGatewayMode
{
    None = 0,

    /// <summary>Toujours passer par la passerelle.</summary>
    Always = 1,

    /// <summary>Passerelle seulement si l'accès direct échoue.</summary>
    Detect = 2,
}
