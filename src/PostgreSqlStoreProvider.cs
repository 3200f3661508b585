/*
 * Implements the relational store contract for PostgreSQL. It points EF Core at Npgsql with
 * migrations kept in this assembly, recognises unique-key violations, and runs nonce, revocation
 * and certificate-page queries as raw SQL on the caller's CaDbContext. Each operation starts a
 * PostgreSqlInstruments.Operation and calls Complete only after its SQL succeeds. Disposal then
 * records success or failure, the duration and the activity status. The nonce methods make tokens
 * single-use: saving ignores a token that is already present, and removal reports true only for
 * the call whose DELETE affects one row.
 */
using OpenCertServer.Ca.Utils.Ca;
using OpenCertServer.Acme.Abstractions.Model;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace OpenCertServer.Data.PostgreSql;

/// <summary>
/// PostgreSQL relational adapter.
/// </summary>
public sealed class PostgreSqlStoreProvider : IRelationalStoreProvider
{
    /// <summary>
    /// Migrations are looked up in this assembly by its simple name, instead of EF's default of the
    /// context's own assembly.
    /// </summary>
    public void Configure(DbContextOptionsBuilder options, string connectionString)
        => options.UseNpgsql(connectionString, provider => provider.MigrationsAssembly(typeof(PostgreSqlStoreProvider).Assembly.GetName().Name));
    /// <summary>
    /// Only a PostgresException held directly as the inner exception with SQLSTATE 23505 counts;
    /// any other cause returns false.
    /// </summary>
    public bool IsUniqueViolation(DbUpdateException exception)
        => exception.InnerException is PostgresException { SqlState: PostgresErrorCodes.UniqueViolation };
    public async Task SaveNonceAsync(CaDbContext context, Nonce nonce,CancellationToken cancellationToken)
    {
        using var telemetry=PostgreSqlInstruments.Start("save_nonce");
        // ON CONFLICT DO NOTHING turns a duplicate token into a silent no-op instead of a unique
        // violation. Created is stamped from the application's UTC clock.
        await context.Database.ExecuteSqlInterpolatedAsync(
            $"INSERT INTO \"Nonces\" (\"Token\", \"Created\") VALUES ({nonce.Token}, {DateTimeOffset.UtcNow}) ON CONFLICT (\"Token\") DO NOTHING",cancellationToken);
        telemetry.Complete();
    }
    public async Task<bool> TryRemoveNonceAsync(CaDbContext context, Nonce nonce,CancellationToken cancellationToken)
    {
        using var telemetry=PostgreSqlInstruments.Start("consume_nonce");
        // Comparing the affected-row count with 1 lets only one of several concurrent consumers of
        // a token get true. A missing or already consumed token deletes 0 rows and returns false.
        var result=await context.Database.ExecuteSqlInterpolatedAsync(
            $"DELETE FROM \"Nonces\" WHERE \"Token\" = {nonce.Token}",cancellationToken)==1;
        telemetry.Complete();
        return result;
    }
    public async Task<bool> RevokeCertificateAsync(CaDbContext context, string serialNumber, X509RevocationReason reason,CancellationToken cancellationToken)
    {
        using var telemetry=PostgreSqlInstruments.Start("revoke_certificate");
        // Returns true only when one row with that serial was updated, and false for an unknown
        // serial. A certificate that is already revoked gets the new reason and date written over
        // the old ones.
        var result=await context.Database.ExecuteSqlInterpolatedAsync(
            $"UPDATE \"Certificates\" SET \"RevocationReason\" = {(int)reason}, \"RevocationDate\" = {DateTimeOffset.UtcNow} WHERE \"SerialNumber\" = {serialNumber}",cancellationToken)==1;
        telemetry.Complete();
        return result;
    }
    /// <summary>
    /// Streams one page lazily: no SQL runs until enumeration starts, and the connection stays open
    /// until the caller finishes or disposes the enumerator, when the finally block closes it.
    /// </summary>
    public async IAsyncEnumerable<CertificateItemInfo> ReadCertificatePage(CaDbContext context,string? profileName,int page,int pageSize,bool revokedOnly,[EnumeratorCancellation] CancellationToken cancellationToken)
    {
        using var telemetry=PostgreSqlInstruments.Start("read_certificate_page");
        // The raw command needs an open connection. Opening through the context pairs with
        // CloseConnectionAsync in finally, so the connection is released even if enumeration is
        // abandoned or throws.
        await context.Database.OpenConnectionAsync(cancellationToken);
        try
        {
            await using var command=context.Database.GetDbConnection().CreateCommand();
            // IS NOT DISTINCT FROM makes a null profile match rows whose ProfileName is null,
            // which a plain equality would never match.
            command.CommandText="SELECT \"SerialNumber\", \"DistinguishedName\", \"Issuer\", \"NotBefore\", \"NotAfter\",\n       \"Thumbprint\", \"RevocationReason\", \"RevocationDate\" FROM \"Certificates\" WHERE \"ProfileName\" IS NOT DISTINCT FROM @profile"+(revokedOnly?" AND \"RevocationReason\" IS NOT NULL":"")+" ORDER BY \"SerialNumber\" LIMIT @size OFFSET @offset";
            // A null profile is sent as DBNull with an explicit string type, so the parameter
            // keeps a type and IS NOT DISTINCT FROM selects rows with no profile.
            var profile=command.CreateParameter();profile.ParameterName="profile";profile.DbType=System.Data.DbType.String;profile.Value=profileName??(object)DBNull.Value;command.Parameters.Add(profile);
            var size=command.CreateParameter();size.ParameterName="size";size.Value=pageSize;command.Parameters.Add(size);
            // Pages are zero-based: page 2 with pageSize 50 gives offset 100. checked throws
            // OverflowException instead of wrapping when the product leaves int range.
            var offset=command.CreateParameter();offset.ParameterName="offset";offset.Value=checked(page*pageSize);command.Parameters.Add(offset);
            // Columns are read by ordinal, so their order must match the SELECT list. Issuer,
            // RevocationReason and RevocationDate map NULL to null, and the stored integer is cast
            // back to X509RevocationReason.
            await using var reader=await command.ExecuteReaderAsync(cancellationToken);while(await reader.ReadAsync(cancellationToken))yield return new(){SerialNumber=reader.GetString(0),DistinguishedName=reader.GetString(1),Issuer=reader.IsDBNull(2)?null:reader.GetString(2),NotBefore=reader.GetFieldValue<DateTimeOffset>(3),NotAfter=reader.GetFieldValue<DateTimeOffset>(4),Thumbprint=reader.GetString(5),RevocationReason=reader.IsDBNull(6)?null:(X509RevocationReason)reader.GetInt32(6),RevocationDate=reader.IsDBNull(7)?null:reader.GetFieldValue<DateTimeOffset>(7)};
            // This is reached only after the last row has been read, so an enumeration that the
            // caller stops early, or that throws, is counted as a failure.
            telemetry.Complete();
        }
        finally{await context.Database.CloseConnectionAsync();}
    }
}

/// <summary>
/// Holds telemetry shared by every provider operation: one meter and one activity source under the
/// same name, plus started, succeeded and failed counters and a duration histogram in seconds, all
/// tagged by operation name.
/// </summary>
internal static class PostgreSqlInstruments
{
    private static readonly System.Diagnostics.Metrics.Meter Meter=new("opencertserver.data.postgresql","1.0.0");
    internal static readonly System.Diagnostics.ActivitySource ActivitySource=new("opencertserver.data.postgresql","1.0.0");
    private static readonly System.Diagnostics.Metrics.Counter<long> Operations=Meter.CreateCounter<long>("opencertserver.data.postgresql.operations");
    private static readonly System.Diagnostics.Metrics.Counter<long> Failures=Meter.CreateCounter<long>("opencertserver.data.postgresql.failures");
    private static readonly System.Diagnostics.Metrics.Counter<long> Successes=Meter.CreateCounter<long>("opencertserver.data.postgresql.successes");
    private static readonly System.Diagnostics.Metrics.Histogram<double> Duration=Meter.CreateHistogram<double>("opencertserver.data.postgresql.duration","s");
    /// <summary>
    /// Timing runs from construction to Dispose. If Complete was never called, Dispose counts a
    /// failure and marks the activity as an error, then records the duration and ends the activity.
    /// </summary>
    internal sealed class Operation(string name,System.Diagnostics.Activity? activity):IDisposable{private readonly long _startedAt=System.Diagnostics.Stopwatch.GetTimestamp();private bool _succeeded;internal void Complete()=>_succeeded=true;public void Dispose(){var tags=new KeyValuePair<string,object?>("operation",name);
        if(_succeeded)Successes.Add(1,tags);
        else {Failures.Add(1,tags);activity?.SetStatus(System.Diagnostics.ActivityStatusCode.Error);}
        Duration.Record(System.Diagnostics.Stopwatch.GetElapsedTime(_startedAt).TotalSeconds,tags);activity?.Dispose();}}
    /// <summary>
    /// The start is counted before the activity is created. StartActivity returns null when nothing
    /// is listening, and Operation accepts a null activity.
    /// </summary>
    internal static Operation Start(string name){Operations.Add(1,new KeyValuePair<string,object?>("operation",name));return new(name,ActivitySource.StartActivity(name,System.Diagnostics.ActivityKind.Internal));}
}
