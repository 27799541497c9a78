/*
 * Tests the explorer view model as resolved from a TestHost whose container AddExplorer extends
 * with a key-echoing localizer, a dialog service that throws, status, editor host and the explorer
 * itself. Each test calls SeedAsync to write the same three folders and one SSH connection through
 * the repository, then calls LoadAsync before reading nodes. Folder nodes are looked up by id with
 * Folder, which fails the test if the folder is absent. Because every dialog method throws, a path
 * that unexpectedly asks the user something fails the test.
 */
using Microsoft.Extensions.DependencyInjection;
using ZenmeTor.App.Services;
using ZenmeTor.App.ViewModels.Explorer;
using ZenmeTor.App.ViewModels.Transfer;
using ZenmeTor.App.ViewModels.Vault;
using ZenmeTor.Core.Models;
using ZenmeTor.Core.Repositories;
using ZenmeTor.Core.Security;
using ZenmeTor.Tests.Support;

namespace ZenmeTor.Tests.App;

/// <summary>
/// The explorer as App composes it, over the repository of a TestHost: folder "Clients" holding
/// "Paris" holding the SSH connection "web", and a second root folder "Interne".
/// </summary>
public sealed class ExplorerViewModelTests
{
    [Fact]
    public async Task CanMove_refuses_cycles_the_current_place_and_the_flat_views()
    {
        await using var host = await TestHost.StartAsync(configure: AddExplorer);
        var (clients, paris, interne) = await SeedAsync(host);
        var explorer = host.Get<ExplorerViewModel>();
        await explorer.LoadAsync();
        var clientsNode = Folder(explorer.Nodes, clients);
        var parisNode = Folder(clientsNode.Children, paris);
        var webNode = parisNode.Children.Single();

        // A folder cannot be moved into itself.
        Assert.False(explorer.CanMove(clientsNode, clients));
        // Paris is inside Clients, so this move would make a cycle.
        Assert.False(explorer.CanMove(clientsNode, paris));
        // Paris already sits in Clients, and the current place is refused.
        Assert.False(explorer.CanMove(parisNode, clients));
        // The connection "web" is already in Paris.
        Assert.False(explorer.CanMove(webNode, paris));
        Assert.True(explorer.CanMove(clientsNode, interne));
        // A null target stands for the root; Paris may leave Clients for it.
        Assert.True(explorer.CanMove(parisNode, null));
        Assert.True(explorer.CanMove(webNode, interne));

        // Switching to the Favorites view, a flat list, refuses every move, even one to the root.
        explorer.SelectedViewMode = explorer.ViewModes.Single(v => v.Mode == ExplorerViewMode.Favorites);
        Assert.False(explorer.CanMove(webNode, null));
    }

    [Fact]
    public async Task Search_opens_the_kept_folders_without_changing_what_the_user_expanded()
    {
        await using var host = await TestHost.StartAsync(configure: AddExplorer);
        var (clients, paris, interne) = await SeedAsync(host);
        var explorer = host.Get<ExplorerViewModel>();
        await explorer.LoadAsync();
        // This expansion is the user's own choice, made before any search.
        Folder(explorer.Nodes, clients).IsExpanded = true;

        // Searching for "web" keeps only the folders on the path to a match and opens them;
        // Interne holds no match and drops out.
        explorer.SearchText = "web";
        // The node is looked up again instead of reusing an earlier instance.
        var clientsNode = Folder(explorer.Nodes, clients);
        Assert.True(Folder(clientsNode.Children, paris).IsExpanded);
        Assert.DoesNotContain(explorer.Nodes, n => n.Id == interne);
        // Collapsing during the search must not overwrite what the user chose outside it.
        clientsNode.IsExpanded = false;

        // Clearing the search brings back Clients expanded as the user left it, and Paris closed
        // because only the search had opened it.
        explorer.SearchText = string.Empty;
        clientsNode = Folder(explorer.Nodes, clients);
        Assert.True(clientsNode.IsExpanded);
        Assert.False(Folder(clientsNode.Children, paris).IsExpanded);
    }

    [Fact]
    public async Task A_credential_attached_after_connecting_keeps_the_connection_in_the_recent_list()
    {
        await using var host = await TestHost.StartAsync(configure: AddExplorer);
        await SeedAsync(host);
        var explorer = host.Get<ExplorerViewModel>();
        await explorer.LoadAsync();
        var repository = host.Get<IConnectionRepository>();
        var web = (await repository.GetCatalogAsync()).Connections.Single();

        // Connected after the explorer read its catalogue, marked as SessionManager marks it; the
        // typed password is then saved to the vault and attached as CredentialCaptureService does.
        await repository.MarkConnectedAsync(web.Id, DateTime.UtcNow, default);
        var vault = host.Get<IVaultService>();
        // A vault needs a master password before it can store a credential.
        await vault.CreateAsync("maître-1".ToCharArray());
        var credentialId = await vault.SaveCredentialAsync(new CredentialDraft { Name = "web", Username = "u", Secret = [1] });
        await explorer.AttachCredentialAsync(web.Id, credentialId);

        // Assert.Single fails unless "web" is the one and only recent connection.
        Assert.Equal(web.Id, Assert.Single(explorer.RecentConnections).Id);
    }

    /// <summary>
    /// Registered as singletons, so each host.Get call returns the one explorer built from these
    /// services.
    /// </summary>
    private static void AddExplorer(IServiceCollection services)
    {
        services.AddSingleton<ILocalizer, KeyLocalizer>();
        services.AddSingleton<IDialogService, NoDialogs>();
        services.AddSingleton<IStatusService, StatusService>();
        services.AddSingleton<IConnectionEditorHost, ConnectionEditorHost>();
        services.AddSingleton<ExplorerViewModel>();
    }

    /// <summary>
    /// Ids exist on the objects before they are saved, so Paris takes its parent from clients.Id;
    /// folders are added parent first.
    /// </summary>
    private static async Task<(Guid Clients, Guid Paris, Guid Interne)> SeedAsync(TestHost host)
    {
        var repository = host.Get<IConnectionRepository>();
        ConnectionFolder clients = new() { Name = "Clients" }, interne = new() { Name = "Interne" };
        ConnectionFolder paris = new() { Name = "Paris", ParentId = clients.Id };
        foreach (var folder in new[] { clients, paris, interne })
        {
            await repository.AddFolderAsync(folder, default);
        }

        await repository.AddConnectionAsync(new ConnectionEntry
        {
            Name = "web", Host = "web.example", Port = 22, Protocol = ProtocolType.Ssh, FolderId = paris.Id,
        }, default);
        return (clients.Id, paris.Id, interne.Id);
    }

    private static FolderNodeViewModel Folder(IEnumerable<TreeNodeViewModel> nodes, Guid id) =>
        nodes.OfType<FolderNodeViewModel>().Single(n => n.Id == id);

    private sealed class KeyLocalizer : ILocalizer
    {
        /// <summary>
        /// Returning the key unchanged lets tests compare texts with their keys.
        /// </summary>
        public string this[string key] => key;

        public string Format(string key, params object[] args) => key;
    }

    /// <summary>No dialog is expected on these paths.</summary>
    private sealed class NoDialogs : IDialogService
    {
        /// <summary>
        /// Each method throws with its title or message, so a failing test names the dialog that
        /// was reached.
        /// </summary>
        public string? PromptText(string title, string label, string? initialValue = null) => throw new InvalidOperationException(title);
        public bool Confirm(string title, string message) => throw new InvalidOperationException(message);
        public void ShowError(string title, string message) => throw new InvalidOperationException(message);
        public void ShowInfo(string title, string message) => throw new InvalidOperationException(message);
        public bool ShowMasterPasswordDialog(MasterPasswordMode mode) => throw new InvalidOperationException();
        public bool ShowCredentialEditor(CredentialEditorViewModel viewModel) => throw new InvalidOperationException();
        public void ShowVault() => throw new InvalidOperationException();
        public bool ShowExport(ExportViewModel viewModel) => throw new InvalidOperationException();
        public bool ShowImport(ImportViewModel viewModel) => throw new InvalidOperationException();
        public string? PickImportFile() => throw new InvalidOperationException();
        public string? PickFolder(string title) => throw new InvalidOperationException();
    }
}
