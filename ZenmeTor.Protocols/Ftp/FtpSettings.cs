using System.Text.Json;
using System.Text.Json.Serialization;
using ZenmeTor.Core.Models;
using ZenmeTor.Core.Protocols;

namespace ZenmeTor.Protocols.Ftp;

/// <summary>Paramètres d'une connexion FTP ou FTPS, stockés en JSON avec la connexion.</summary>
public sealed class FtpSettings : IProtocolSettings
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>FTP ou FTPS ; fixé par le fournisseur de la connexion.</summary>
    public ProtocolType Protocol { get; set; } = ProtocolType.Ftp;

    /// <summary>Négociation TLS (FTPS seulement).</summary>
    public FtpsMode TlsMode { get; set; } = FtpsMode.Explicit;

    public FtpDataMode DataMode { get; set; } = FtpDataMode.Passive;

    public int ConnectTimeoutSeconds { get; set; } = 15;

    public int MaxParallelTransfers { get; set; } = 2;

    /// <summary>Dossier distant à l'ouverture ; null pour le dossier de connexion du compte.</summary>
    public string? RemoteDirectory { get; set; }

    /// <summary>Dossier local à l'ouverture ; null pour le dossier par défaut.</summary>
    public string? LocalDirectory { get; set; }

    /// <inheritdoc />
    public IReadOnlyList<string> Validate()
    {
        var errors = new List<string>();
        if (ConnectTimeoutSeconds < 1)
        {
            errors.Add("Le délai de connexion doit être d'au moins 1 seconde.");
        }

        // Le navigateur de fichiers ne dépasse pas 8 transferts simultanés.
        if (MaxParallelTransfers is < 1 or > 8)
        {
            errors.Add("Le nombre de transferts simultanés doit être compris entre 1 et 8.");
        }

        return errors;
    }

    public string Serialize() => JsonSerializer.Serialize(this, JsonOptions);

    /// <summary>
    /// Lit les paramètres stockés ; sans JSON, les valeurs par défaut. Le protocole donné
    /// remplace celui du JSON.
    /// </summary>
    public static FtpSettings Deserialize(string? json, ProtocolType protocol)
    {
        var settings = string.IsNullOrWhiteSpace(json)
            ? new FtpSettings()
            : JsonSerializer.Deserialize<FtpSettings>(json, JsonOptions) ?? new FtpSettings();
        settings.Protocol = protocol;
        return settings;
    }
}
