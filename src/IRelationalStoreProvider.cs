/*
 * Keeps provider-specific work behind one contract: Configure is applied to the options before a
 * CaDbContext is built, and every other operation runs on a context the caller owns and passes in.
 */
using OpenCertServer.Ca.Utils.Ca;
using OpenCertServer.Acme.Abstractions.Model;
using System.Security.Cryptography.X509Certificates;
using Microsoft.EntityFrameworkCore;

namespace OpenCertServer.Data;

/// <summary>
/// A relational database behind the CA store.
/// </summary>
public interface IRelationalStoreProvider
{
    void Configure(DbContextOptionsBuilder options, string connectionString);
    bool IsUniqueViolation(DbUpdateException exception);
    Task SaveNonceAsync(CaDbContext context, Nonce nonce,CancellationToken cancellationToken);
    Task<bool> TryRemoveNonceAsync(CaDbContext context, Nonce nonce,CancellationToken cancellationToken);
    Task<bool> RevokeCertificateAsync(CaDbContext context, string serialNumber, X509RevocationReason reason,CancellationToken cancellationToken);
    /// <summary>
    /// Page is zero-based, and a null profileName selects only certificates without a profile, as
    /// the paging tests show.
    /// </summary>
    IAsyncEnumerable<CertificateItemInfo> ReadCertificatePage(CaDbContext context,string? profileName,int page,int pageSize,bool revokedOnly,CancellationToken cancellationToken);
}
