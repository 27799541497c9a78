/*
 * Describes the whole database model that EF Core compares against the current DbContext model
 * when a new migration is added, and the difference becomes that migration. It works in three
 * passes: columns, keys, indexes and table names for each of the ten entity types; then foreign
 * keys with their delete behaviour; then the collection navigations on the principal side.
 * Entities are named by string rather than by CLR type, so the snapshot does not depend on the
 * entity classes as they stand. Guids and DateTimes use TEXT columns, bools and enum values use
 * INTEGER, and encrypted material uses BLOB.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using ZenmeTor.Data;

#nullable disable
namespace ZenmeTor.Data.Migrations;

[DbContext(typeof(ZenmeTorDbContext))]
class ZenmeTorDbContextModelSnapshot : ModelSnapshot
{
    protected override void BuildModel(Microsoft.EntityFrameworkCore.ModelBuilder modelBuilder)
    {
        modelBuilder
            .HasAnnotation("ProductVersion", "10.0.15");
        // A key/value settings table. Key is required, limited to 200 characters and unique, while
        // Value may be null and has no length limit.
        modelBuilder.Entity("ZenmeTor.Data.Entities.ApplicationSettingEntity", b =>
            {
                // ValueGeneratedOnAdd on a Guid key means EF Core creates the Guid on the client
                // when an entity is added with an empty Id.
                b.Property<System.Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<string>("Key")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("ModifiedUtc")
                    .HasColumnType("TEXT");

                b.Property<string>("Value")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                // The unique index makes the database reject a second row with the same Key, which
                // surfaces as an error from SaveChanges.
                b.HasIndex("Key")
                    .IsUnique();

                b.ToTable("ApplicationSettings", (string)null);
            });

        // Column limits here are Name 200, Host 255, Username 256, IconKey 100, Color 7 and
        // Description 4000. ProtocolSettingsJson has no limit.
        modelBuilder.Entity("ZenmeTor.Data.Entities.ConnectionEntity", b =>
            {
                b.Property<System.Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<string>("Color")
                    .HasMaxLength(7)
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("CreatedUtc")
                    .HasColumnType("TEXT");

                b.Property<System.Guid?>("CredentialId")
                    .HasColumnType("TEXT");

                // A 4000-character cap, while EntityMapper turns a blank description into null
                // before it reaches this column.
                b.Property<string>("Description")
                    .HasMaxLength(4000)
                    .HasColumnType("TEXT");

                b.Property<System.Guid?>("FolderId")
                    .HasColumnType("TEXT");

                b.Property<string>("Host")
                    .IsRequired()
                    .HasMaxLength(255)
                    .HasColumnType("TEXT");

                b.Property<string>("IconKey")
                    .HasMaxLength(100)
                    .HasColumnType("TEXT");

                b.Property<bool>("IsFavorite")
                    .HasColumnType("INTEGER");

                b.Property<System.DateTime?>("LastConnectedUtc")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("ModifiedUtc")
                    .HasColumnType("TEXT");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<int>("Port")
                    .HasColumnType("INTEGER");

                // The int value of ProtocolType. It is indexed below so connections can be
                // filtered by protocol.
                b.Property<int>("Protocol")
                    .HasColumnType("INTEGER");

                b.Property<string>("ProtocolSettingsJson")
                    .HasColumnType("TEXT");

                b.Property<string>("Username")
                    .HasMaxLength(256)
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                // None of these seven indexes is unique, so two connections may share a Name or
                // Host. Two of them cover the foreign keys, and the rest cover columns used to
                // filter or sort.
                b.HasIndex("CredentialId");

                b.HasIndex("FolderId");

                b.HasIndex("Host");

                b.HasIndex("IsFavorite");

                b.HasIndex("LastConnectedUtc");

                b.HasIndex("Name");

                b.HasIndex("Protocol");

                b.ToTable("Connections", (string)null);
            });

        // Folder rows keep their own Name (required, up to 200 characters), a SortOrder and a
        // nullable ParentId, and ParentId is indexed for child lookups.
        modelBuilder.Entity("ZenmeTor.Data.Entities.ConnectionFolderEntity", b =>
            {
                b.Property<System.Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("CreatedUtc")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("ModifiedUtc")
                    .HasColumnType("TEXT");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<System.Guid?>("ParentId")
                    .HasColumnType("TEXT");

                b.Property<int>("SortOrder")
                    .HasColumnType("INTEGER");

                b.HasKey("Id");

                b.HasIndex("ParentId");

                b.ToTable("ConnectionFolders", (string)null);
            });

        // ConnectionName and Host are stored on the history row itself. After the connection is
        // deleted and ConnectionId is set to null, the entry still shows what was connected to.
        modelBuilder.Entity("ZenmeTor.Data.Entities.ConnectionHistoryEntity", b =>
            {
                b.Property<System.Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<System.Guid?>("ConnectionId")
                    .HasColumnType("TEXT");

                b.Property<string>("ConnectionName")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<System.DateTime?>("EndedUtc")
                    .HasColumnType("TEXT");

                // The 2000-character cap that EntityMapper's history CopyTo truncates to.
                b.Property<string>("ErrorMessage")
                    .HasMaxLength(2000)
                    .HasColumnType("TEXT");

                b.Property<string>("Host")
                    .IsRequired()
                    .HasMaxLength(255)
                    .HasColumnType("TEXT");

                b.Property<int>("Outcome")
                    .HasColumnType("INTEGER");

                b.Property<int>("Protocol")
                    .HasColumnType("INTEGER");

                b.Property<System.DateTime>("StartedUtc")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("ConnectionId");

                // Indexed so history can be read in start-time order or filtered by time range.
                b.HasIndex("StartedUtc");

                b.ToTable("ConnectionHistory", (string)null);
            });

        // Join table for the many-to-many link between connections and tags. The composite key
        // (ConnectionId, TagId) allows each tag on a connection at most once.
        modelBuilder.Entity("ZenmeTor.Data.Entities.ConnectionTagEntity", b =>
            {
                b.Property<System.Guid>("ConnectionId")
                    .HasColumnType("TEXT");

                b.Property<System.Guid>("TagId")
                    .HasColumnType("TEXT");

                b.HasKey("ConnectionId", "TagId");

                // The key starts with ConnectionId, so lookups by tag alone need this separate
                // index.
                b.HasIndex("TagId");

                b.ToTable("ConnectionTags", (string)null);
            });

        // Credential rows hold an optional EncryptedSecret and EncryptedPassphrase as BLOBs and
        // store Kind as an int. The Name index is not unique.
        modelBuilder.Entity("ZenmeTor.Data.Entities.CredentialEntity", b =>
            {
                b.Property<System.Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("CreatedUtc")
                    .HasColumnType("TEXT");

                b.Property<string>("Domain")
                    .HasMaxLength(256)
                    .HasColumnType("TEXT");

                b.Property<byte[]>("EncryptedPassphrase")
                    .HasColumnType("BLOB");

                b.Property<byte[]>("EncryptedSecret")
                    .HasColumnType("BLOB");

                b.Property<int>("Kind")
                    .HasColumnType("INTEGER");

                b.Property<System.DateTime>("ModifiedUtc")
                    .HasColumnType("TEXT");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("Username")
                    .HasMaxLength(256)
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("Name");

                b.ToTable("Credentials", (string)null);
            });

        // Earlier secrets of a credential. EncryptedSecret is required, and the (CredentialId,
        // ReplacedUtc) index serves reading one credential's history in time order.
        modelBuilder.Entity("ZenmeTor.Data.Entities.CredentialHistoryEntity", b =>
            {
                b.Property<System.Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<System.Guid>("CredentialId")
                    .HasColumnType("TEXT");

                b.Property<byte[]>("EncryptedSecret")
                    .IsRequired()
                    .HasColumnType("BLOB");

                b.Property<System.DateTime>("ReplacedUtc")
                    .HasColumnType("TEXT");

                b.Property<string>("Username")
                    .HasMaxLength(256)
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("CredentialId", "ReplacedUtc");

                b.ToTable("CredentialHistory", (string)null);
            });

        // Stored host key fingerprints. The unique (Host, Port, Algorithm) index allows one row
        // per algorithm per endpoint, so the same host on ports 22 and 2222 gets separate rows.
        modelBuilder.Entity("ZenmeTor.Data.Entities.KnownHostEntity", b =>
            {
                b.Property<System.Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("AddedUtc")
                    .HasColumnType("TEXT");

                b.Property<string>("Algorithm")
                    .IsRequired()
                    .HasMaxLength(100)
                    .HasColumnType("TEXT");

                b.Property<string>("FingerprintSha256")
                    .IsRequired()
                    .HasMaxLength(100)
                    .HasColumnType("TEXT");

                b.Property<string>("Host")
                    .IsRequired()
                    .HasMaxLength(255)
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("LastSeenUtc")
                    .HasColumnType("TEXT");

                b.Property<int>("Port")
                    .HasColumnType("INTEGER");

                b.HasKey("Id");

                b.HasIndex("Host", "Port", "Algorithm")
                    .IsUnique();

                b.ToTable("KnownHosts", (string)null);
            });

        // Both Name and NormalizedName are limited to 50 characters. Only NormalizedName is
        // unique, so two tags that normalize to the same value cannot both exist.
        modelBuilder.Entity("ZenmeTor.Data.Entities.TagEntity", b =>
            {
                b.Property<System.Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasMaxLength(50)
                    .HasColumnType("TEXT");

                b.Property<string>("NormalizedName")
                    .IsRequired()
                    .HasMaxLength(50)
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("NormalizedName")
                    .IsUnique();

                b.ToTable("Tags", (string)null);
            });

        // Vault settings have only the primary key, with no other index. KdfSalt, WrappedVaultKey
        // and KdfAlgorithm are required, while DpapiProtectedVaultKey may be null.
        modelBuilder.Entity("ZenmeTor.Data.Entities.VaultSettingsEntity", b =>
            {
                b.Property<System.Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<int>("AutoLockMinutes")
                    .HasColumnType("INTEGER");

                b.Property<System.DateTime>("CreatedUtc")
                    .HasColumnType("TEXT");

                b.Property<byte[]>("DpapiProtectedVaultKey")
                    .HasColumnType("BLOB");

                b.Property<string>("KdfAlgorithm")
                    .IsRequired()
                    .HasMaxLength(50)
                    .HasColumnType("TEXT");

                b.Property<int>("KdfIterations")
                    .HasColumnType("INTEGER");

                b.Property<byte[]>("KdfSalt")
                    .IsRequired()
                    .HasColumnType("BLOB");

                b.Property<System.DateTime>("ModifiedUtc")
                    .HasColumnType("TEXT");

                b.Property<byte[]>("WrappedVaultKey")
                    .IsRequired()
                    .HasColumnType("BLOB");

                b.HasKey("Id");

                b.ToTable("VaultSettings", (string)null);
            });

        // Second pass: relationships. These are declared after every entity exists so that each
        // side can be referred to by name.
        modelBuilder.Entity("ZenmeTor.Data.Entities.ConnectionEntity", b =>
            {
                // Deleting a credential sets CredentialId to null on its connections instead of
                // deleting them.
                b.HasOne("ZenmeTor.Data.Entities.CredentialEntity", "Credential")
                    .WithMany("Connections")
                    .HasForeignKey("CredentialId")
                    .OnDelete(DeleteBehavior.SetNull);

                // Deleting a folder deletes its connections. Together with the Parent cascade
                // below, removing a folder removes its whole subtree and every connection in it.
                b.HasOne("ZenmeTor.Data.Entities.ConnectionFolderEntity", "Folder")
                    .WithMany("Connections")
                    .HasForeignKey("FolderId")
                    .OnDelete(DeleteBehavior.Cascade);

                b.Navigation("Credential");

                b.Navigation("Folder");
            });

        modelBuilder.Entity("ZenmeTor.Data.Entities.ConnectionFolderEntity", b =>
            {
                // Self-reference from each folder to its parent, with Children as the inverse
                // collection. Cascade here is what carries a delete down through nested folders.
                b.HasOne("ZenmeTor.Data.Entities.ConnectionFolderEntity", "Parent")
                    .WithMany("Children")
                    .HasForeignKey("ParentId")
                    .OnDelete(DeleteBehavior.Cascade);

                b.Navigation("Parent");
            });

        modelBuilder.Entity("ZenmeTor.Data.Entities.ConnectionHistoryEntity", b =>
            {
                // WithMany() has no name because ConnectionEntity has no history collection.
                // SetNull keeps history rows when their connection is removed.
                b.HasOne("ZenmeTor.Data.Entities.ConnectionEntity", "Connection")
                    .WithMany()
                    .HasForeignKey("ConnectionId")
                    .OnDelete(DeleteBehavior.SetNull);

                b.Navigation("Connection");
            });

        modelBuilder.Entity("ZenmeTor.Data.Entities.ConnectionTagEntity", b =>
            {
                // Both links are required and cascade, so a join row disappears when either its
                // connection or its tag is deleted.
                b.HasOne("ZenmeTor.Data.Entities.ConnectionEntity", "Connection")
                    .WithMany("ConnectionTags")
                    .HasForeignKey("ConnectionId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.HasOne("ZenmeTor.Data.Entities.TagEntity", "Tag")
                    .WithMany("ConnectionTags")
                    .HasForeignKey("TagId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("Connection");

                b.Navigation("Tag");
            });

        modelBuilder.Entity("ZenmeTor.Data.Entities.CredentialHistoryEntity", b =>
            {
                // History is required to have a credential and is deleted together with it.
                b.HasOne("ZenmeTor.Data.Entities.CredentialEntity", "Credential")
                    .WithMany("History")
                    .HasForeignKey("CredentialId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("Credential");
            });

        // Third pass: the collection navigations on the principal side, matching the WithMany
        // names used above.
        modelBuilder.Entity("ZenmeTor.Data.Entities.ConnectionEntity", b =>
            {
                b.Navigation("ConnectionTags");
            });

        modelBuilder.Entity("ZenmeTor.Data.Entities.ConnectionFolderEntity", b =>
            {
                b.Navigation("Children");

                b.Navigation("Connections");
            });

        modelBuilder.Entity("ZenmeTor.Data.Entities.CredentialEntity", b =>
            {
                b.Navigation("Connections");

                b.Navigation("History");
            });

        modelBuilder.Entity("ZenmeTor.Data.Entities.TagEntity", b =>
            {
                b.Navigation("ConnectionTags");
            });
    }
}
