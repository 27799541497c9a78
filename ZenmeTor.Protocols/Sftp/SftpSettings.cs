using System.Text.Json;
using ZenmeTor.Core.Models;
using ZenmeTor.Core.Protocols;
using ZenmeTor.Protocols.Ssh;

namespace ZenmeTor.Protocols.Sftp;

/// <summary>Paramètres d'une connexion SFTP (authentification SSH, transferts).</summary>
public sealed class SftpSettings : IProtocolSettings
{
    /// <inheritdoc />
    public ProtocolType Protocol => ProtocolType.Sftp;

    /// <summary>Mode d'authentification quand aucun identifiant du coffre n'est associé.</summary>
    public SshAuthenticationMode AuthenticationMode { get; set; } = SshAuthenticationMode.Password;

    /// <summary>Chemin du fichier de clé privée (mode clé privée).</summary>
    public string? PrivateKeyPath { get; set; }

    /// <summary>Délai de connexion en secondes.</summary>
    public int ConnectTimeoutSeconds { get; set; } = 15;

    /// <summary>Nombre de transferts simultanés.</summary>
    public int MaxParallelTransfers { get; set; } = 3;

    /// <summary>Dossier local ouvert au départ ; vide : le dossier Téléchargements.</summary>
    public string LocalDirectory { get; set; } = string.Empty;

    /// <inheritdoc />
    public IReadOnlyList<string> Validate()
    {
        var errors = new List<string>();
        if (ConnectTimeoutSeconds is < 1 or > 300)
            errors.Add("Le délai de connexion doit être compris entre 1 et 300 secondes.");
        if (MaxParallelTransfers is < 1 or > 8)
            errors.Add("Le nombre de transferts simultanés doit être compris entre 1 et 8.");
        return errors;
    }

    /// <summary>Sérialise les paramètres en JSON.</summary>
    public string Serialize() => JsonSerializer.Serialize(this);

    /// <summary>Lit des paramètres JSON ; un texte vide donne les valeurs par défaut.</summary>
    public static SftpSettings Deserialize(string? json) =>
        string.IsNullOrWhiteSpace(json) ? new SftpSettings() : JsonSerializer.Deserialize<SftpSettings>(json) ?? new SftpSettings();
}
