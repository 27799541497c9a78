/*
 * Holds credential material as mutable arrays that ResolvedCredential exposes only as read-only
 * spans and zeroes on Dispose, plus immutable records for stored vault settings, credential
 * entries and their replaced-secret history, where secrets appear as byte arrays.
 */
using System;
using System.Security.Cryptography;

namespace ZenmeTor.Core.Security;

public sealed class ResolvedCredential : IDisposable
{
    private char[]? _password;
    private byte[]? _privateKey;
    private char[]? _passphrase;

    /// <summary>
    /// Stores the caller's arrays by reference rather than as copies, so the caller must stop using
    /// them: Dispose later zeroes these same arrays.
    /// </summary>
    public ResolvedCredential(CredentialKind kind, string? username, string? domain, char[]? password, byte[]? privateKey, char[]? passphrase)
    {
        Kind = kind;
        Username = username;
        Domain = domain;
        _password = password;
        _privateKey = privateKey;
        _passphrase = passphrase;
    }

    public CredentialKind Kind { get; }
    public string? Username { get; }
    public string? Domain { get; }

    /// <summary>
    /// After Dispose these fields are null, and a null array converts to an empty span, so reads
    /// return nothing instead of throwing.
    /// </summary>
    public ReadOnlySpan<char> Password => _password;
    public ReadOnlySpan<byte> PrivateKey => _privateKey;
    public ReadOnlySpan<char> Passphrase => _passphrase;

    public bool IsDisposed { get; private set; }

    public void Dispose()
    {
        // A repeat call returns early, so Dispose is idempotent.
        if (IsDisposed)
        {
            return;
        }

        if (_password is not null)
        {
            Array.Clear(_password);
        }

        if (_privateKey is not null)
        {
            Array.Clear(_privateKey);
        }

        if (_passphrase is not null)
        {
            Array.Clear(_passphrase);
        }

        _password = null;
        _privateKey = null;
        _passphrase = null;
        IsDisposed = true;
    }
}

public sealed record VaultRecord(
    string KdfAlgorithm,
    int KdfIterations,
    byte[] KdfSalt,
    byte[] WrappedVaultKey,
    int AutoLockMinutes);

public sealed record CredentialRecord(
    Guid Id,
    string Name,
    CredentialKind Kind,
    string? Username,
    string? Domain,
    byte[]? EncryptedSecret,
    byte[]? EncryptedPassphrase,
    DateTime CreatedUtc,
    DateTime ModifiedUtc,
    int UsedByConnections = 0);

public sealed record CredentialHistoryRecord(
    Guid Id,
    Guid CredentialId,
    string? Username,
    byte[]? EncryptedSecret,
    DateTime ReplacedUtc);
