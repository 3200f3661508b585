/*
 * Creates and drops the two tables that CaDbContext maps. Up creates Certificates and Nonces, each
 * with a text primary key, and stores every date as PostgreSQL "timestamp with time zone". The
 * revocation reason is kept as a nullable integer. Down drops both tables. ProfileName and Created
 * have no CLR property and exist only as columns and shadow properties.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace OpenCertServer.Data.PostgreSql.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CaDbContext))]
    [Migration("20261213143142_Initial")]
    public partial class Initial : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Issuer, RevocationReason, RevocationDate and ProfileName are the only nullable
            // columns, so a certificate without a DistinguishedName fails on insert.
            migrationBuilder.CreateTable(
                name: "Certificates",
                columns: table => new
                {
                    SerialNumber = table.Column<string>(type: "text", nullable: false),
                    DistinguishedName = table.Column<string>(type: "text", nullable: false),
                    Issuer = table.Column<string>(type: "text", nullable: true),
                    NotBefore = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    NotAfter = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    Thumbprint = table.Column<string>(type: "text", nullable: false),
                    RevocationReason = table.Column<int>(type: "integer", nullable: true),
                    RevocationDate = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    ProfileName = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    // This key makes a second insert of the same serial fail with a unique
                    // violation, which IsUniqueViolation is tested to recognise.
                    table.PrimaryKey("PK_Certificates", x => x.SerialNumber);
                });

            migrationBuilder.CreateTable(
                name: "Nonces",
                columns: table => new
                {
                    Token = table.Column<string>(type: "text", nullable: false),
                    Created = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // With the token as key, a nonce exists at most once, yet the tests expect a
                    // second save of the same token not to throw.
                    table.PrimaryKey("PK_Nonces", x => x.Token);
                });
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // No foreign key links the two tables, so they can be dropped in either order.
            migrationBuilder.DropTable(
                name: "Certificates");

            migrationBuilder.DropTable(
                name: "Nonces");
        }
    }
}
