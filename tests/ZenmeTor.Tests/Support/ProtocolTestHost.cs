using Microsoft.Extensions.DependencyInjection;
using ZenmeTor.Core.Models;
using ZenmeTor.Core.Repositories;
using ZenmeTor.Core.Security;
using ZenmeTor.Protocols;
using ZenmeTor.Protocols.Terminal;

namespace ZenmeTor.Tests.Support;

/// <summary>
/// TestHost with AddZenmeTorProtocols, as App.ConfigureServices composes it, and the prompts that
/// App's dialogs answer: <see cref="TestPrompts"/> and <see cref="TestVaultUnlockPrompt"/>.
/// </summary>
public static class ProtocolTestHost
{
    /// <summary>Master password typed into the vault unlock dialog.</summary>
    public const string MasterPassword = "maître-1";

    public static Task<TestHost> StartAsync(TestPrompts prompts) => TestHost.StartAsync(configure: services =>
    {
        services.AddZenmeTorProtocols();
        services.AddSingleton(new TerminalHostOptions(
            userDataFolder: Path.Combine(Path.GetTempPath(), "WebView2"),
            distributionRoot: Path.Combine(AppContext.BaseDirectory, "Terminal")));
        services.AddSingleton<IConnectionPrompts>(prompts);
        services.AddSingleton<IVaultUnlockPrompt, TestVaultUnlockPrompt>();
    });

    /// <summary>Saves a connection to a local test server; without settings, the protocol's defaults apply.</summary>
    public static async Task<ConnectionEntry> SaveConnectionAsync(this TestHost host, ProtocolType protocol, int port,
        string? settingsJson = null, string? username = "zttest", Guid? credentialId = null)
    {
        var entry = new ConnectionEntry
        {
            Name = protocol.ToString(), Host = "127.0.0.1", Port = port, Protocol = protocol,
            Username = username, CredentialId = credentialId, ProtocolSettingsJson = settingsJson,
        };
        await host.Get<IConnectionRepository>().AddConnectionAsync(entry, default);
        return entry;
    }
}

/// <summary>
/// Answers as a user would: <see cref="Password"/> for every secret and keyboard-interactive prompt,
/// <see cref="Decision"/> for host keys and certificates; every request is recorded.
/// </summary>
public sealed class TestPrompts(string password) : IConnectionPrompts
{
    public string Password { get; set; } = password;

    public HostKeyDecision Decision { get; set; } = HostKeyDecision.AcceptAndSave;

    public List<CredentialPromptRequest> Credentials { get; } = [];

    public List<HostKeyPromptRequest> HostKeys { get; } = [];

    public List<CertificatePromptRequest> Certificates { get; } = [];

    public Task<CredentialPromptResult?> PromptCredentialAsync(CredentialPromptRequest request, CancellationToken cancellationToken)
    {
        Credentials.Add(request);
        return Task.FromResult<CredentialPromptResult?>(new(request.Username ?? string.Empty, Password.ToCharArray()));
    }

    public Task<HostKeyDecision> ConfirmHostKeyAsync(HostKeyPromptRequest request, CancellationToken cancellationToken)
    {
        HostKeys.Add(request);
        return Task.FromResult(Decision);
    }

    public Task<IReadOnlyList<string>?> PromptKeyboardInteractiveAsync(KeyboardInteractiveRequest request, CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<string>?>([.. request.Prompts.Select(_ => Password)]);

    public Task<HostKeyDecision> ConfirmCertificateAsync(CertificatePromptRequest request, CancellationToken cancellationToken)
    {
        Certificates.Add(request);
        return Task.FromResult(Decision);
    }
}

/// <summary>App's VaultUnlockPromptService, with <see cref="ProtocolTestHost.MasterPassword"/> typed into its dialog.</summary>
public sealed class TestVaultUnlockPrompt(IVaultService vault) : IVaultUnlockPrompt
{
    public async Task<bool> EnsureUnlockedAsync(CancellationToken cancellationToken) =>
        vault.State == VaultState.Unlocked
        || (vault.State != VaultState.NotConfigured
            && await vault.UnlockAsync(vault.HasMasterPassword ? ProtocolTestHost.MasterPassword.ToCharArray() : [], cancellationToken));
}
