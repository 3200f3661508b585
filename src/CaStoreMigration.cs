/*
 * Runs every pending EF Core migration against a PostgreSQL database, configuring the context
 * through the same provider used at runtime and wrapping the run in a "migrate" telemetry
 * operation.
 */
using Microsoft.EntityFrameworkCore;
using System.Diagnostics.CodeAnalysis;
namespace OpenCertServer.Data.PostgreSql;
/// <summary>
/// Applies managed PostgreSQL migrations during an explicit deployment step.
/// </summary>
public static class CaStoreMigration
{
    [RequiresDynamicCode("Run EF migrations in a separate JIT deployment process.")]
    [RequiresUnreferencedCode("EF migrations require untrimmed migration metadata.")]
    public static async Task MigrateAsync(string connectionString,CancellationToken cancellationToken=default)
    {
        using var telemetry=PostgreSqlInstruments.Start("migrate");
        var options=new DbContextOptionsBuilder<CaDbContext>();
        new PostgreSqlStoreProvider().Configure(options,connectionString);
        await using var db=new CaDbContext(options.Options);
        await db.Database.MigrateAsync(cancellationToken);
        // This is reached only if MigrateAsync did not throw, so a failed or cancelled migration
        // is recorded as a failure when telemetry is disposed.
        telemetry.Complete();
    }
}
