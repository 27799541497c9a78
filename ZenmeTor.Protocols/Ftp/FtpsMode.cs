namespace ZenmeTor.Protocols.Ftp;

/// <summary>Négociation TLS d'une connexion FTPS.</summary>
public enum FtpsMode
{
    /// <summary>Connexion en clair puis passage en TLS par la commande AUTH TLS (port 21).</summary>
    Explicit,

    /// <summary>TLS dès l'ouverture de la connexion (port 990).</summary>
    Implicit,
}
