namespace ZenmeTor.Protocols.Rdp;

/// <summary>Lecture du son distant ; les valeurs sont celles d'AudioRedirectionMode.</summary>
public enum RdpAudioMode
{
    PlayOnThisComputer = 0,
    PlayOnRemoteComputer = 1,
    DoNotPlay = 2,
}
