using System.Collections.Generic;
using System.Text.Json;
using ZenmeTor.Core.Models;
using ZenmeTor.Core.Protocols;

namespace ZenmeTor.Protocols.Ssh;

/// <summary>Paramètres d'une connexion SSH (authentification, cadence, terminal, tunnels).</summary>
public sealed class SshSettings : IProtocolSettings
{
    /// <inheritdoc />
    public ProtocolType Protocol => ProtocolType.Ssh;

    /// <summary>Mode d'authentification quand aucun identifiant du coffre n'est associé.</summary>
    public SshAuthenticationMode AuthenticationMode { get; set; } = SshAuthenticationMode.Password;

    /// <summary>Chemin du fichier de clé privée (mode clé privée).</summary>
    public string? PrivateKeyPath { get; set; }

    /// <summary>Intervalle des paquets de maintien de connexion, en secondes ; 0 les désactive.</summary>
    public int KeepAliveSeconds { get; set; } = 30;

    /// <summary>Délai de connexion en secondes.</summary>
    public int ConnectTimeoutSeconds { get; set; } = 15;

    /// <summary>Taille de police du terminal, en pixels.</summary>
    public int FontSize { get; set; } = 14;

    /// <summary>Nombre de lignes gardées dans l'historique du terminal.</summary>
    public int ScrollbackLines { get; set; } = 10000;

    /// <summary>Type de terminal demandé au serveur.</summary>
    public string TerminalType { get; set; } = "xterm-256color";

    /// <summary>Tunnels locaux ouverts avec la session.</summary>
    public List<SshTunnel> Tunnels { get; set; } = [];

    /// <inheritdoc />
    public IReadOnlyList<string> Validate()
    {
        var errors = new List<string>();
        if (KeepAliveSeconds is < 0 or > 3600)
            errors.Add("Le keep-alive doit être compris entre 0 et 3600 secondes.");
        if (ConnectTimeoutSeconds is < 1 or > 300)
            errors.Add("Le délai de connexion doit être compris entre 1 et 300 secondes.");
        if (FontSize is < 6 or > 72)
            errors.Add("La taille de police doit être comprise entre 6 et 72.");
        if (ScrollbackLines is < 0 or > 100000)
            errors.Add("L'historique doit être compris entre 0 et 100000 lignes.");
        return errors;
    }

    /// <summary>Sérialise les paramètres en JSON.</summary>
    public string Serialize() => JsonSerializer.Serialize(this);

    /// <summary>Lit des paramètres JSON ; un texte vide donne les valeurs par défaut.</summary>
    public static SshSettings Deserialize(string? json) =>
        string.IsNullOrWhiteSpace(json) ? new SshSettings() : JsonSerializer.Deserialize<SshSettings>(json) ?? new SshSettings();
}
