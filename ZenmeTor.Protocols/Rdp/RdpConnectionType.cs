namespace ZenmeTor.Protocols.Rdp;

/// <summary>Type de liaison ; les valeurs sont celles de NetworkConnectionType.</summary>
public enum RdpConnectionType
{
    Modem = 1,
    BroadbandLow = 2,
    BroadbandHigh = 4,
    Lan = 6,
    AutoDetect = 7,
}
