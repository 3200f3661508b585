/*
 * Builds a CaDbContext for design-time EF Core tooling. The first tool argument names the
 * ConnectionStrings entry to use, or "OpenCertServer" when no argument is given, and
 * PostgreSqlStoreProvider configures the options.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.Extensions.Configuration;
namespace OpenCertServer.Data.PostgreSql;
public class CaDbContextFactory : IDesignTimeDbContextFactory<CaDbContext>
{
    public CaDbContext CreateDbContext(string[] args)
    {
        var name = args.Length == 0 ? "OpenCertServer" : args[0];
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        // Only environment variables are read, so the entry must be set as a variable such as
        // ConnectionStrings__OpenCertServer.
        var configuration = new ConfigurationBuilder().AddEnvironmentVariables().Build();
        var cs = configuration.GetConnectionString(name);
        if (string.IsNullOrWhiteSpace(cs)) throw new InvalidOperationException("Configure ConnectionStrings:" + name + ".");
        var options = new DbContextOptionsBuilder<CaDbContext>();
        new PostgreSqlStoreProvider().Configure(options, cs);
        return new CaDbContext(options.Options);
    }
}
