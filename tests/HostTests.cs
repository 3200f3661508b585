/*
 * Checks host wiring without a database. One test covers how AddPostgreSqlStore registers the
 * provider; the other covers which connection string CaDbContextFactory picks from environment
 * variables.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace OpenCertServer.Data.PostgreSql.Tests;

public class HostTests
{
    [Fact]
    public void AddPostgreSqlStoreRegistersTheProviderAndKeepsAnEarlierOne()
    {
        Assert.IsType<PostgreSqlStoreProvider>(new ServiceCollection().AddPostgreSqlStore().BuildServiceProvider().GetRequiredService<IRelationalStoreProvider>());
        var earlier=new PostgreSqlStoreProvider();
        // GetRequiredService returns the last registration, so getting back the earlier instance
        // shows that AddPostgreSqlStore added none when one already existed.
        var services=new ServiceCollection().AddSingleton<IRelationalStoreProvider>(earlier).AddPostgreSqlStore();
        Assert.Same(earlier,services.BuildServiceProvider().GetRequiredService<IRelationalStoreProvider>());
    }

    [Fact]
    public void FactoryReadsTheNamedConnectionStringFromTheEnvironment()
    {
        var factory=new CaDbContextFactory();
        // With no arguments the factory is expected to use the default OpenCertServer connection
        // string.
        Assert.Equal(Environment.GetEnvironmentVariable("ConnectionStrings__OpenCertServer"),factory.CreateDbContext([]).Database.GetConnectionString());
        Environment.SetEnvironmentVariable("ConnectionStrings__FactoryTest","Host=127.0.0.1;Database=factory");
        // An argument names the connection string, which is read from the variable
        // ConnectionStrings__ plus that name.
        Assert.Equal("Host=127.0.0.1;Database=factory",factory.CreateDbContext(["FactoryTest"]).Database.GetConnectionString());
        // An unset name throws, and the message gives the key in its colon form.
        Assert.Equal("Configure ConnectionStrings:Missing.",Assert.Throws<InvalidOperationException>(()=>factory.CreateDbContext(["Missing"])).Message);
    }
}
