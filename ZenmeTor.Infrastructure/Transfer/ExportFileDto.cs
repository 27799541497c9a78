namespace ZenmeTor.Infrastructure.Transfer;

/// <summary>
/// Enveloppe JSON d'un fichier d'export. Settings et Credentials sont absents quand ils n'ont pas
/// été demandés.
/// </summary>
internal sealed record ExportFileDto(
    string Format,
    int Version,
    DateTime ExportedUtc,
    string? Application,
    List<FolderDto> Folders,
    List<ConnectionDto> Connections,
    Dictionary<string, string>? Settings,
    EncryptedBlockDto? Credentials);

/// <summary>Un dossier de l'arborescence exportée.</summary>
internal sealed record FolderDto(Guid Id, string Name, Guid? ParentId, int SortOrder);

/// <summary>Une connexion exportée ; le protocole est écrit sous son nom.</summary>
internal sealed record ConnectionDto(
    Guid Id,
    string Name,
    string Host,
    int Port,
    string Protocol,
    string? Username,
    Guid? CredentialId,
    Guid? FolderId,
    string? Description,
    List<string>? Tags,
    string? IconKey,
    string? Color,
    bool IsFavorite,
    string? ProtocolSettings);

/// <summary>
/// Identifiants chiffrés (AES-GCM) sous une clé dérivée du mot de passe d'export ; Salt et Data en
/// base64, Count en clair pour l'aperçu.
/// </summary>
internal sealed record EncryptedBlockDto(string Kdf, int Iterations, string Salt, string Data, int Count);
