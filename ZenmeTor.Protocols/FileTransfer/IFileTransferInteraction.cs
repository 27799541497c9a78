namespace ZenmeTor.Protocols.FileTransfer;

/// <summary>Boîtes de dialogue que le navigateur de fichiers demande à sa vue.</summary>
public interface IFileTransferInteraction
{
    /// <summary>Demande une confirmation oui/non ; vrai si l'utilisateur accepte.</summary>
    bool Confirm(string title, string message);

    /// <summary>Demande un texte ; null si l'utilisateur annule.</summary>
    string? PromptText(string title, string label, string initialValue = "");
}
