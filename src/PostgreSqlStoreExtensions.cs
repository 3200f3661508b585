/*
 * Registers PostgreSqlStoreProvider as the singleton IRelationalStoreProvider.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace OpenCertServer.Data.PostgreSql;

public static class PostgreSqlStoreExtensions
{
    public static IServiceCollection AddPostgreSqlStore(this IServiceCollection services)
    {
        // TryAdd keeps any provider registered earlier, so a repeated call changes nothing.
        services.TryAddSingleton<IRelationalStoreProvider,PostgreSqlStoreProvider>();
        return services;
    }
}
