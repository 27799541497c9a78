namespace ZenmeTor.Protocols.Ftp;

/// <summary>Ouverture des connexions de données FTP.</summary>
public enum FtpDataMode
{
    /// <summary>Le client se connecte au port annoncé par le serveur (EPSV, sinon PASV).</summary>
    Passive,

    /// <summary>Le serveur se connecte au port annoncé par le client (EPRT, sinon PORT).</summary>
    Active,
}
