/*
 * Runs each operation of the PostgreSQL-backed CA store once against the database named by an
 * environment variable. It migrates the schema, resolves the provider from dependency injection
 * and builds a context with the provider's own configuration. It then saves and consumes a nonce,
 * stores each command-line argument as a certificate, and revokes the first argument and a serial
 * that was never stored. Finally it prints the first page of certificates with no profile,
 * unfiltered and then revoked only.
 */
using OpenCertServer.Acme.Abstractions.Model;
using OpenCertServer.Ca.Utils.Ca;
using OpenCertServer.Data;
using OpenCertServer.Data.PostgreSql;
using System.Security.Cryptography.X509Certificates;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

// The host's part: deploy the schema, register the store, then call each operation.
var connectionString=Environment.GetEnvironmentVariable("ConnectionStrings__OpenCertServer");
// Exits with code 1 before touching any database when the variable is unset, empty or whitespace.
if(string.IsNullOrWhiteSpace(connectionString)){Console.Error.WriteLine("Set ConnectionStrings__OpenCertServer.");return 1;}
await CaStoreMigration.MigrateAsync(connectionString);
var store=new ServiceCollection().AddPostgreSqlStore().BuildServiceProvider().GetRequiredService<IRelationalStoreProvider>();
var options=new DbContextOptionsBuilder<CaDbContext>();
store.Configure(options,connectionString);
await using var db=new CaDbContext(options.Options);

var nonce=new Nonce(Guid.NewGuid().ToString("N"));
await store.SaveNonceAsync(db,nonce,default);
// The same token is saved a second time, and the two removals print whether it can still be
// consumed only once.
await store.SaveNonceAsync(db,nonce,default);
Console.WriteLine($"nonce {nonce.Token} saved twice; consumed: {await store.TryRemoveNonceAsync(db,nonce,default)}, again: {await store.TryRemoveNonceAsync(db,nonce,default)}");

foreach(var serialNumber in args)
{
    // A failed SaveChangesAsync leaves its entity tracked as Added, so without clearing, a
    // duplicate serial would be inserted again on every later save.
    db.ChangeTracker.Clear();
    db.Add(new CertificateItemInfo{SerialNumber=serialNumber,DistinguishedName="CN="+serialNumber,Thumbprint=serialNumber,NotBefore=DateTimeOffset.UtcNow,NotAfter=DateTimeOffset.UtcNow.AddYears(1)});
    try{await db.SaveChangesAsync();Console.WriteLine($"stored {serialNumber}");}
    catch(DbUpdateException e) when(store.IsUniqueViolation(e)){Console.WriteLine($"{serialNumber} is a duplicate");}
}
if(args.Length>0)Console.WriteLine($"revoked {args[0]}: {await store.RevokeCertificateAsync(db,args[0],X509RevocationReason.KeyCompromise,default)}");
Console.WriteLine($"revoked unknown: {await store.RevokeCertificateAsync(db,"unknown",X509RevocationReason.KeyCompromise,default)}");

foreach(var revokedOnly in new[]{false,true})
{
    Console.WriteLine(revokedOnly?"first page, revoked with no profile:":"first page, no profile:");
    await foreach(var certificate in store.ReadCertificatePage(db,null,0,10,revokedOnly,default))
        Console.WriteLine($"  {certificate.SerialNumber} {certificate.RevocationReason} {certificate.RevocationDate}");
}
return 0;
