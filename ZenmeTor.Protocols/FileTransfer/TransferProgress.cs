namespace ZenmeTor.Protocols.FileTransfer;

/// <summary>Sens d'un transfert.</summary>
public enum TransferDirection
{
    /// <summary>Du poste local vers le serveur.</summary>
    Upload,

    /// <summary>Du serveur vers le poste local.</summary>
    Download,
}

/// <summary>Avancement d'un transfert : octets transférés et débit moyen.</summary>
public readonly record struct TransferProgress(long TransferredBytes, double BytesPerSecond);
