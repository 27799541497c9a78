namespace ZenmeTor.Protocols.Terminal;

/// <summary>Emplacements utilisés par le terminal WebView2.</summary>
/// <param name="userDataFolder">Dossier de profil de WebView2 (cache, stockage).</param>
/// <param name="distributionRoot">Dossier <c>Terminal/</c> de l'application (page xterm.js).</param>
public sealed class TerminalHostOptions(string userDataFolder, string distributionRoot)
{
    /// <summary>Dossier de profil de WebView2.</summary>
    public string UserDataFolder { get; } = userDataFolder;

    /// <summary>Dossier servi au terminal comme hôte virtuel.</summary>
    public string DistributionRoot { get; } = distributionRoot;
}
