using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZenmeTor.Data.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // SQLite has no native Guid or date type, so both are stored as TEXT here; bool
            // columns use INTEGER.
            migrationBuilder.CreateTable(
                name: "ApplicationSettings",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Key = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Value = table.Column<string>(type: "TEXT", nullable: true),
                    ModifiedUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ApplicationSettings", x => x.Id);
                });

            // A null ParentId marks a top-level folder.
            migrationBuilder.CreateTable(
                name: "ConnectionFolders",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    ParentId = table.Column<Guid>(type: "TEXT", nullable: true),
                    SortOrder = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ModifiedUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ConnectionFolders", x => x.Id);
                    // Self-referencing cascade: deleting a folder deletes its whole subtree of
                    // folders, and through FK_Connections_ConnectionFolders_FolderId every
                    // connection in them.
                    table.ForeignKey(
                        name: "FK_ConnectionFolders_ConnectionFolders_ParentId",
                        column: x => x.ParentId,
                        principalTable: "ConnectionFolders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Both encrypted columns are nullable, so a credential row can exist with no secret
            // stored.
            migrationBuilder.CreateTable(
                name: "Credentials",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Kind = table.Column<int>(type: "INTEGER", nullable: false),
                    Username = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    Domain = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    EncryptedSecret = table.Column<byte[]>(type: "BLOB", nullable: true),
                    EncryptedPassphrase = table.Column<byte[]>(type: "BLOB", nullable: true),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ModifiedUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Credentials", x => x.Id);
                });

            // Hosts with pinned fingerprints. Uniqueness is enforced by
            // IX_KnownHosts_Host_Port_Algorithm below, not by the key.
            migrationBuilder.CreateTable(
                name: "KnownHosts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Host = table.Column<string>(type: "TEXT", maxLength: 255, nullable: false),
                    Port = table.Column<int>(type: "INTEGER", nullable: false),
                    Algorithm = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    FingerprintSha256 = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    AddedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LastSeenUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_KnownHosts", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "Tags",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    NormalizedName = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Tags", x => x.Id);
                });

            // Has no foreign keys and is not referenced by any other table.
            migrationBuilder.CreateTable(
                name: "VaultSettings",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    KdfAlgorithm = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    KdfIterations = table.Column<int>(type: "INTEGER", nullable: false),
                    KdfSalt = table.Column<byte[]>(type: "BLOB", nullable: false),
                    WrappedVaultKey = table.Column<byte[]>(type: "BLOB", nullable: false),
                    DpapiProtectedVaultKey = table.Column<byte[]>(type: "BLOB", nullable: true),
                    AutoLockMinutes = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ModifiedUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_VaultSettings", x => x.Id);
                });

            // Created after ConnectionFolders and Credentials, the tables its foreign keys point
            // to. Down drops it before them, in the reverse order.
            migrationBuilder.CreateTable(
                name: "Connections",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Host = table.Column<string>(type: "TEXT", maxLength: 255, nullable: false),
                    Port = table.Column<int>(type: "INTEGER", nullable: false),
                    Protocol = table.Column<int>(type: "INTEGER", nullable: false),
                    Username = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    CredentialId = table.Column<Guid>(type: "TEXT", nullable: true),
                    FolderId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Description = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: true),
                    IconKey = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    Color = table.Column<string>(type: "TEXT", maxLength: 7, nullable: true),
                    IsFavorite = table.Column<bool>(type: "INTEGER", nullable: false),
                    ProtocolSettingsJson = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ModifiedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LastConnectedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Connections", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Connections_ConnectionFolders_FolderId",
                        column: x => x.FolderId,
                        principalTable: "ConnectionFolders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a credential keeps its connections and nulls their CredentialId.
                    // SetNull only works because CredentialId is nullable.
                    table.ForeignKey(
                        name: "FK_Connections_Credentials_CredentialId",
                        column: x => x.CredentialId,
                        principalTable: "Credentials",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            // EncryptedSecret is required here, unlike in Credentials, so every history row
            // carries a secret.
            migrationBuilder.CreateTable(
                name: "CredentialHistory",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CredentialId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Username = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    EncryptedSecret = table.Column<byte[]>(type: "BLOB", nullable: false),
                    ReplacedUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CredentialHistory", x => x.Id);
                    table.ForeignKey(
                        name: "FK_CredentialHistory_Credentials_CredentialId",
                        column: x => x.CredentialId,
                        principalTable: "Credentials",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // ConnectionName and Host are copied into each row, so history stays readable after
            // the connection is deleted and ConnectionId is set to null.
            migrationBuilder.CreateTable(
                name: "ConnectionHistory",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ConnectionId = table.Column<Guid>(type: "TEXT", nullable: true),
                    ConnectionName = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Host = table.Column<string>(type: "TEXT", maxLength: 255, nullable: false),
                    Protocol = table.Column<int>(type: "INTEGER", nullable: false),
                    StartedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    EndedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Outcome = table.Column<int>(type: "INTEGER", nullable: false),
                    ErrorMessage = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ConnectionHistory", x => x.Id);
                    // SetNull rather than Cascade: deleting a connection keeps its history rows.
                    table.ForeignKey(
                        name: "FK_ConnectionHistory_Connections_ConnectionId",
                        column: x => x.ConnectionId,
                        principalTable: "Connections",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            // Join table between connections and tags. Deleting either side removes the link rows.
            migrationBuilder.CreateTable(
                name: "ConnectionTags",
                columns: table => new
                {
                    ConnectionId = table.Column<Guid>(type: "TEXT", nullable: false),
                    TagId = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key starts with ConnectionId, so it already serves lookups by
                    // connection. Only TagId needs the separate index IX_ConnectionTags_TagId.
                    table.PrimaryKey("PK_ConnectionTags", x => new { x.ConnectionId, x.TagId });
                    table.ForeignKey(
                        name: "FK_ConnectionTags_Connections_ConnectionId",
                        column: x => x.ConnectionId,
                        principalTable: "Connections",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_ConnectionTags_Tags_TagId",
                        column: x => x.TagId,
                        principalTable: "Tags",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // At most one row per setting key. Inserting a duplicate Key fails instead of adding a
            // second value.
            migrationBuilder.CreateIndex(
                name: "IX_ApplicationSettings_Key",
                table: "ApplicationSettings",
                column: "Key",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_ConnectionFolders_ParentId",
                table: "ConnectionFolders",
                column: "ParentId");

            migrationBuilder.CreateIndex(
                name: "IX_ConnectionHistory_ConnectionId",
                table: "ConnectionHistory",
                column: "ConnectionId");

            migrationBuilder.CreateIndex(
                name: "IX_ConnectionHistory_StartedUtc",
                table: "ConnectionHistory",
                column: "StartedUtc");

            migrationBuilder.CreateIndex(
                name: "IX_Connections_CredentialId",
                table: "Connections",
                column: "CredentialId");

            migrationBuilder.CreateIndex(
                name: "IX_Connections_FolderId",
                table: "Connections",
                column: "FolderId");

            migrationBuilder.CreateIndex(
                name: "IX_Connections_Host",
                table: "Connections",
                column: "Host");

            migrationBuilder.CreateIndex(
                name: "IX_Connections_IsFavorite",
                table: "Connections",
                column: "IsFavorite");

            migrationBuilder.CreateIndex(
                name: "IX_Connections_LastConnectedUtc",
                table: "Connections",
                column: "LastConnectedUtc");

            migrationBuilder.CreateIndex(
                name: "IX_Connections_Name",
                table: "Connections",
                column: "Name");

            migrationBuilder.CreateIndex(
                name: "IX_Connections_Protocol",
                table: "Connections",
                column: "Protocol");

            migrationBuilder.CreateIndex(
                name: "IX_ConnectionTags_TagId",
                table: "ConnectionTags",
                column: "TagId");

            // CredentialId leads, so this index also serves the foreign key. A credential's
            // history can be read in ReplacedUtc order without sorting.
            migrationBuilder.CreateIndex(
                name: "IX_CredentialHistory_CredentialId_ReplacedUtc",
                table: "CredentialHistory",
                columns: new[] { "CredentialId", "ReplacedUtc" });

            migrationBuilder.CreateIndex(
                name: "IX_Credentials_Name",
                table: "Credentials",
                column: "Name");

            // At most one pinned fingerprint per host, port and algorithm. The same host on
            // another port, or under another algorithm, is a separate row.
            migrationBuilder.CreateIndex(
                name: "IX_KnownHosts_Host_Port_Algorithm",
                table: "KnownHosts",
                columns: new[] { "Host", "Port", "Algorithm" },
                unique: true);

            // Uniqueness is on NormalizedName, not Name. Two tags whose names differ but normalize
            // to the same value collide.
            migrationBuilder.CreateIndex(
                name: "IX_Tags_NormalizedName",
                table: "Tags",
                column: "NormalizedName",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dependent tables are dropped before the tables they reference: ConnectionHistory,
            // ConnectionTags and CredentialHistory before Connections, Tags and Credentials, and
            // Connections before ConnectionFolders. Reordering can break the drops while foreign
            // keys are enforced.
            migrationBuilder.DropTable(
                name: "ApplicationSettings");

            migrationBuilder.DropTable(
                name: "ConnectionHistory");

            migrationBuilder.DropTable(
                name: "ConnectionTags");

            migrationBuilder.DropTable(
                name: "CredentialHistory");

            migrationBuilder.DropTable(
                name: "KnownHosts");

            migrationBuilder.DropTable(
                name: "VaultSettings");

            migrationBuilder.DropTable(
                name: "Connections");

            migrationBuilder.DropTable(
                name: "Tags");

            migrationBuilder.DropTable(
                name: "ConnectionFolders");

            migrationBuilder.DropTable(
                name: "Credentials");
        }
    }
}
