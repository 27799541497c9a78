using Microsoft.EntityFrameworkCore;
using ZenmeTor.Data.Entities;

namespace ZenmeTor.Data;

/// <summary>
/// Contexte EF Core de la base SQLite ; le modèle suit <c>Migrations/ZenmeTorDbContextModelSnapshot</c>.
/// </summary>
public sealed class ZenmeTorDbContext(DbContextOptions<ZenmeTorDbContext> options) : DbContext(options)
{
    /// <summary>
    /// Expression-bodied properties: every access returns the context's own set for that type, with
    /// no backing field.
    /// </summary>
    public DbSet<ApplicationSettingEntity> ApplicationSettings => Set<ApplicationSettingEntity>();
    public DbSet<ConnectionEntity> Connections => Set<ConnectionEntity>();
    public DbSet<ConnectionFolderEntity> ConnectionFolders => Set<ConnectionFolderEntity>();
    public DbSet<ConnectionHistoryEntity> ConnectionHistory => Set<ConnectionHistoryEntity>();
    public DbSet<TagEntity> Tags => Set<TagEntity>();
    public DbSet<CredentialEntity> Credentials => Set<CredentialEntity>();
    public DbSet<CredentialHistoryEntity> CredentialHistory => Set<CredentialHistoryEntity>();
    public DbSet<KnownHostEntity> KnownHosts => Set<KnownHostEntity>();
    public DbSet<VaultSettingsEntity> VaultSettings => Set<VaultSettingsEntity>();

    /// <summary>
    /// The lengths, indexes and delete rules here must match the migrations. Any change needs a new
    /// migration, or the model and the database schema diverge.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<ApplicationSettingEntity>(b =>
        {
            b.ToTable("ApplicationSettings");
            b.Property(e => e.Key).HasMaxLength(200);
            b.HasIndex(e => e.Key).IsUnique();
        });

        modelBuilder.Entity<ConnectionEntity>(b =>
        {
            b.ToTable("Connections");
            b.Property(e => e.Name).HasMaxLength(200);
            b.Property(e => e.Host).HasMaxLength(255);
            b.Property(e => e.Username).HasMaxLength(256);
            b.Property(e => e.Description).HasMaxLength(4000);
            b.Property(e => e.IconKey).HasMaxLength(100);
            b.Property(e => e.Color).HasMaxLength(7);
            b.HasIndex(e => e.Host);
            b.HasIndex(e => e.IsFavorite);
            b.HasIndex(e => e.LastConnectedUtc);
            b.HasIndex(e => e.Name);
            b.HasIndex(e => e.Protocol);
            // A deleted credential leaves its connections in place with CredentialId null.
            b.HasOne(e => e.Credential).WithMany(c => c.Connections)
                .HasForeignKey(e => e.CredentialId).OnDelete(DeleteBehavior.SetNull);
            b.HasOne(e => e.Folder).WithMany(f => f.Connections)
                .HasForeignKey(e => e.FolderId).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<ConnectionFolderEntity>(b =>
        {
            b.ToTable("ConnectionFolders");
            b.Property(e => e.Name).HasMaxLength(200);
            // Self-referencing cascade: deleting a folder removes its descendants, and through the
            // Connections mapping above their connections too.
            b.HasOne(e => e.Parent).WithMany(f => f.Children)
                .HasForeignKey(e => e.ParentId).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<ConnectionHistoryEntity>(b =>
        {
            b.ToTable("ConnectionHistory");
            b.Property(e => e.ConnectionName).HasMaxLength(200);
            b.Property(e => e.Host).HasMaxLength(255);
            b.Property(e => e.ErrorMessage).HasMaxLength(2000);
            b.HasIndex(e => e.StartedUtc);
            // WithMany() has no navigation, so a connection exposes no collection of its history.
            // SetNull keeps the history rows when the connection is deleted.
            b.HasOne(e => e.Connection).WithMany()
                .HasForeignKey(e => e.ConnectionId).OnDelete(DeleteBehavior.SetNull);
        });

        modelBuilder.Entity<ConnectionTagEntity>(b =>
        {
            b.ToTable("ConnectionTags");
            // The key is the pair, so the same tag cannot be linked twice to one connection.
            b.HasKey(e => new { e.ConnectionId, e.TagId });
            b.HasOne(e => e.Connection).WithMany(c => c.ConnectionTags)
                .HasForeignKey(e => e.ConnectionId).OnDelete(DeleteBehavior.Cascade);
            b.HasOne(e => e.Tag).WithMany(t => t.ConnectionTags)
                .HasForeignKey(e => e.TagId).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<TagEntity>(b =>
        {
            b.ToTable("Tags");
            b.Property(e => e.Name).HasMaxLength(50);
            b.Property(e => e.NormalizedName).HasMaxLength(50);
            b.HasIndex(e => e.NormalizedName).IsUnique();
        });

        modelBuilder.Entity<CredentialEntity>(b =>
        {
            b.ToTable("Credentials");
            b.Property(e => e.Name).HasMaxLength(200);
            b.Property(e => e.Username).HasMaxLength(256);
            b.Property(e => e.Domain).HasMaxLength(256);
            b.HasIndex(e => e.Name);
        });

        modelBuilder.Entity<CredentialHistoryEntity>(b =>
        {
            b.ToTable("CredentialHistory");
            b.Property(e => e.Username).HasMaxLength(256);
            b.HasIndex(e => new { e.CredentialId, e.ReplacedUtc });
            b.HasOne(e => e.Credential).WithMany(c => c.History)
                .HasForeignKey(e => e.CredentialId).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<KnownHostEntity>(b =>
        {
            b.ToTable("KnownHosts");
            b.Property(e => e.Host).HasMaxLength(255);
            b.Property(e => e.Algorithm).HasMaxLength(100);
            b.Property(e => e.FingerprintSha256).HasMaxLength(100);
            b.HasIndex(e => new { e.Host, e.Port, e.Algorithm }).IsUnique();
        });

        // Only KdfAlgorithm needs configuring. The byte arrays map to BLOB, and only
        // DpapiProtectedVaultKey is nullable, from its nullable type.
        modelBuilder.Entity<VaultSettingsEntity>(b =>
        {
            b.ToTable("VaultSettings");
            b.Property(e => e.KdfAlgorithm).HasMaxLength(50);
        });
    }
}
