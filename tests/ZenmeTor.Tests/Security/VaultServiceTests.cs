/*
 * Tests the IVaultService lifecycle against a fresh TestHost database: the move from not
 * configured to unlocked and locked, password history and restore, and changing, removing or
 * setting the master password. They also cover a vault that opens unlocked at startup when it has
 * no master password, auto-lock driven by a fake clock, and a reset that survives a restart.
 * Secrets go in as UTF-8 bytes and come back as char arrays.
 */
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Time.Testing;
using ZenmeTor.Core.Security;
using ZenmeTor.Tests.Support;

namespace ZenmeTor.Tests.Security;

public sealed class VaultServiceTests
{
    private static char[] Pw(string value) => value.ToCharArray();

    /// <summary>
    /// Passing an existing id replaces that credential's secret, and the old secret moves to its
    /// history.
    /// </summary>
    private static Task<Guid> SavePasswordAsync(IVaultService vault, string password, Guid? id = null) =>
        vault.SaveCredentialAsync(new CredentialDraft { Id = id, Name = "srv", Username = "admin", Secret = Encoding.UTF8.GetBytes(password) });

    /// <summary>
    /// RevealPasswordAsync returns a char array, which is turned into a string for comparison.
    /// </summary>
    private static async Task<string> RevealAsync(IVaultService vault, Guid id) => new(await vault.RevealPasswordAsync(id));

    [Fact]
    public async Task CreateLockUnlock_ThenPasswordHistoryAndRestore()
    {
        await using var host = await TestHost.StartAsync();
        var vault = host.Get<IVaultService>();
        Assert.Equal(VaultState.NotConfigured, vault.State);

        await vault.CreateAsync(Pw("maître-1"));
        Assert.Equal(VaultState.Unlocked, vault.State);
        var id = await SavePasswordAsync(vault, "ancien");
        vault.Lock();
        Assert.Equal(VaultState.Locked, vault.State);
        // While locked, revealing throws instead of returning data.
        await Assert.ThrowsAsync<InvalidOperationException>(() => vault.RevealPasswordAsync(id));
        // A wrong master password returns false rather than throwing.
        Assert.False(await vault.UnlockAsync(Pw("mauvais-1")));
        Assert.True(await vault.UnlockAsync(Pw("maître-1")));
        Assert.Equal("ancien", await RevealAsync(vault, id));

        await SavePasswordAsync(vault, "nouveau", id);
        Assert.Equal("nouveau", await RevealAsync(vault, id));
        var history = Assert.Single(await vault.GetPasswordHistoryAsync(id));
        Assert.Equal("ancien", new string(await vault.RevealHistoryPasswordAsync(history.Id)));

        await vault.RestorePasswordAsync(history.Id);
        Assert.Equal("ancien", await RevealAsync(vault, id));
        // The restore itself is recorded, so history grows from one entry to two.
        Assert.Equal(2, (await vault.GetPasswordHistoryAsync(id)).Count);
    }

    [Fact]
    public async Task ChangeRemoveAndSetMasterPassword()
    {
        await using var host = await TestHost.StartAsync();
        var vault = host.Get<IVaultService>();
        await vault.CreateAsync(Pw("premier-1"));
        var id = await SavePasswordAsync(vault, "secret");

        // Changing the master password requires the current one; a wrong one returns false.
        Assert.False(await vault.ChangeMasterPasswordAsync(Pw("mauvais-1"), Pw("second-2")));
        Assert.True(await vault.ChangeMasterPasswordAsync(Pw("premier-1"), Pw("second-2")));
        vault.Lock();
        Assert.True(await vault.UnlockAsync(Pw("second-2")));

        Assert.True(await vault.RemoveMasterPasswordAsync(Pw("second-2")));
        Assert.False(vault.HasMasterPassword);
        vault.Lock(); // sans mot de passe maître, rien à verrouiller
        Assert.Equal(VaultState.Unlocked, vault.State);

        // The vault is still unlocked here, so a master password can be set again without one.
        await vault.SetMasterPasswordAsync(Pw("troisième-3"));
        Assert.True(vault.HasMasterPassword);
        vault.Lock();
        Assert.True(await vault.UnlockAsync(Pw("troisième-3")));
        // The credential saved under the first master password survives every change.
        Assert.Equal("secret", await RevealAsync(vault, id));
    }

    [Fact]
    public async Task VaultWithoutMasterPassword_OpensAtStartup()
    {
        await using var first = await TestHost.StartAsync();
        await first.Get<IVaultService>().CreateWithoutMasterPasswordAsync();
        var id = await SavePasswordAsync(first.Get<IVaultService>(), "secret");

        // A second host on the same directory stands for a restart; without a master password the
        // vault starts unlocked.
        await using var second = await TestHost.StartAsync(first.Directory);
        var vault = second.Get<IVaultService>();
        Assert.Equal(VaultState.Unlocked, vault.State);
        Assert.Equal("secret", await RevealAsync(vault, id));
    }

    [Fact]
    public async Task AutoLock_AfterIdleTime()
    {
        var clock = new FakeTimeProvider();
        // Registering the fake clock as TimeProvider puts the idle timer under the test's control.
        await using var host = await TestHost.StartAsync(configure: s => s.AddSingleton<TimeProvider>(clock));
        var vault = host.Get<IVaultService>();
        await vault.CreateAsync(Pw("maître-1"));
        await vault.SetAutoLockMinutesAsync(10);

        // After 8 minutes, activity restarts the idle count, so another 8 minutes is only 8 of the
        // 10 allowed; 3 more make 11, and the vault locks.
        clock.Advance(TimeSpan.FromMinutes(8));
        vault.NotifyActivity();
        clock.Advance(TimeSpan.FromMinutes(8));
        Assert.Equal(VaultState.Unlocked, vault.State);
        clock.Advance(TimeSpan.FromMinutes(3));
        Assert.Equal(VaultState.Locked, vault.State);
    }

    [Fact]
    public async Task Reset_DeletesVaultAndCredentials()
    {
        await using var host = await TestHost.StartAsync();
        var vault = host.Get<IVaultService>();
        await vault.CreateAsync(Pw("maître-1"));
        await SavePasswordAsync(vault, "secret");

        // Reset deletes the credentials and returns the vault to not configured, and a restart on
        // the same directory keeps it that way.
        await vault.ResetAsync();
        Assert.Equal(VaultState.NotConfigured, vault.State);
        Assert.Empty(await vault.GetCredentialsAsync());

        await using var restarted = await TestHost.StartAsync(host.Directory);
        Assert.Equal(VaultState.NotConfigured, restarted.Get<IVaultService>().State);
    }
}
