using System;
using System.Collections.Generic;

namespace ZenmeTor.Core.Models;

/// <summary>
/// Une connexion sauvegardée. Les paramètres spécifiques au protocole sont stockés en JSON,
/// désérialisés par le module du protocole, pour isoler chaque module de l'évolution
/// des autres.
/// </summary>
public sealed class ConnectionEntry
{
    /// <summary>
    /// A fresh Guid per instance; repository reads overwrite it.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    public required string Name { get; set; }

    public required string Host { get; set; }

    /// <summary>
    /// Zero unless set; no default port is applied here.
    /// </summary>
    public int Port { get; set; }

    public ProtocolType Protocol { get; set; }

    /// <summary>
    /// Identifiant de compte.
    /// </summary>
    public string? Username { get; set; }

    /// <summary>
    /// Identifiant du coffre utilisé par la connexion, ou <c>null</c>.
    /// </summary>
    public Guid? CredentialId { get; set; }

    /// <summary>Dossier parent, ou <c>null</c> à la racine.</summary>
    public Guid? FolderId { get; set; }

    public string? Description { get; set; }

    /// <summary>
    /// Never null by default; CloneAsNew copies it instead of sharing it.
    /// </summary>
    public List<string> Tags { get; set; } = new();

    public string? IconKey { get; set; }

    public string? Color { get; set; }

    public bool IsFavorite { get; set; }

    /// <summary>Paramétrage du protocole, sérialisé en JSON ; propre à chaque module.</summary>
    public string? ProtocolSettingsJson { get; set; }

    /// <summary>
    /// Both dates default to the creation moment in UTC.
    /// </summary>
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;

    public DateTime ModifiedUtc { get; set; } = DateTime.UtcNow;

    public DateTime? LastConnectedUtc { get; set; }

    /// <summary>
    /// Duplique les propriétés de connexion sous un nouvel identifiant et une date fraîche,
    /// hors favori et sans date de dernière connexion.
    /// </summary>
    public ConnectionEntry CloneAsNew(string newName)
    {
        // One timestamp read so CreatedUtc and ModifiedUtc are equal on the clone.
        var now = DateTime.UtcNow;
        // CredentialId is copied, so the clone uses the same vault credential.
        return new ConnectionEntry
        {
            Id = Guid.NewGuid(),
            Name = newName,
            Host = Host,
            Port = Port,
            Protocol = Protocol,
            Username = Username,
            CredentialId = CredentialId,
            FolderId = FolderId,
            Description = Description,
            // copie pour ne pas partager la collection
            Tags = [.. Tags],
            IconKey = IconKey,
            Color = Color,
            IsFavorite = false,
            ProtocolSettingsJson = ProtocolSettingsJson,
            CreatedUtc = now,
            ModifiedUtc = now,
            LastConnectedUtc = null,
        };
    }
}
