using System.Text.Json.Serialization;

namespace ZenmeTor.Infrastructure.Transfer;

/// <summary>
/// One credential carried inside an export file.
/// </summary>
internal sealed record CredentialDto(
    Guid Id,
    string Name,
    string Kind,
    string? Username,
    string? Domain,
    string? Secret,
    string? Passphrase);
