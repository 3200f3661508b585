using OpenCertServer.Ca.Utils.Ca;
using OpenCertServer.Acme.Abstractions.Model;
using Microsoft.EntityFrameworkCore;

namespace OpenCertServer.Data;

/// <summary>
/// The CA store's tables: "Nonces" and "Certificates".
/// </summary>
public class CaDbContext(DbContextOptions<CaDbContext> options) : DbContext(options)
{
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // "Created" and "ProfileName" are written and filtered by SQL only, so they stay shadow
        // properties.
        modelBuilder.Entity<Nonce>(nonce=>{nonce.ToTable("Nonces");nonce.HasKey(n=>n.Token);nonce.Property<DateTimeOffset>("Created");});
        modelBuilder.Entity<CertificateItemInfo>(certificate=>{certificate.ToTable("Certificates");certificate.HasKey(c=>c.SerialNumber);certificate.Property<string?>("ProfileName");});
    }
}
