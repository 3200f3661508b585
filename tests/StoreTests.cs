/*
 * Integration tests of the PostgreSQL provider through IRelationalStoreProvider. Before each test,
 * InitializeAsync migrates the database, builds a context with the provider's configuration and
 * empties Certificates. Store inserts a row directly through EF Core with an optional shadow
 * ProfileName. Page returns the serial numbers of one page. The tests cover repeated migration,
 * single-use nonces, revocation, paging and profile filters, duplicate detection, and the metrics
 * recorded while a page is read.
 */
using OpenCertServer.Acme.Abstractions.Model;
using OpenCertServer.Ca.Utils.Ca;
using System.Diagnostics.Metrics;
using System.Security.Cryptography.X509Certificates;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

namespace OpenCertServer.Data.PostgreSql.Tests;

/// <summary>
/// Runs against the PostgreSQL that .ci/run starts, on a database of this class's own.
/// </summary>
public class StoreTests : IAsyncLifetime
{
    /// <summary>
    /// NpgsqlConnectionStringBuilder keeps the server and credentials of the shared variable and
    /// replaces only the Database key.
    /// </summary>
    private static readonly string ConnectionString=new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("ConnectionStrings__OpenCertServer")){Database="store_tests"}.ConnectionString;
    private readonly IRelationalStoreProvider _store=new ServiceCollection().AddPostgreSqlStore().BuildServiceProvider().GetRequiredService<IRelationalStoreProvider>();
    /// <summary>
    /// xUnit builds a new instance for each test, so this is assigned in InitializeAsync before any
    /// test body runs.
    /// </summary>
    private CaDbContext _db=null!;

    public async Task InitializeAsync()
    {
        // Migrating first creates the database on the first run, and the delete below needs the
        // Certificates table to exist.
        await CaStoreMigration.MigrateAsync(ConnectionString);
        var options=new DbContextOptionsBuilder<CaDbContext>();
        _store.Configure(options,ConnectionString);
        _db=new CaDbContext(options.Options);
        // Only certificates are cleared, and nonces persist between tests, so the nonce test uses
        // fresh GUID tokens.
        await _db.Set<CertificateItemInfo>().ExecuteDeleteAsync();
    }

    public async Task DisposeAsync()=>await _db.DisposeAsync();

    private async Task Store(string serialNumber,string? profileName=null,string? distinguishedName="CN=test")
    {
        _db.ChangeTracker.Clear();
        // ProfileName has no CLR property, so it is set through the entry's shadow property; a
        // null distinguishedName is forced past the non-nullable type to provoke a NOT NULL
        // failure.
        _db.Add(new CertificateItemInfo{SerialNumber=serialNumber,DistinguishedName=distinguishedName!,Thumbprint=serialNumber,NotBefore=DateTimeOffset.UnixEpoch,NotAfter=DateTimeOffset.UnixEpoch}).Property("ProfileName").CurrentValue=profileName;
        await _db.SaveChangesAsync();
    }

    private async Task<List<string>> Page(string? profileName,int page,int pageSize,bool revokedOnly)
        =>await _store.ReadCertificatePage(_db,profileName,page,pageSize,revokedOnly,default).Select(c=>c.SerialNumber).ToListAsync();

    [Fact]
    public async Task MigrateAsyncCreatesBothTablesOnANewDatabaseOnce()
    {
        // After the database is deleted, two migrations leave exactly one applied migration and
        // empty tables, showing the second call adds nothing.
        await _db.Database.EnsureDeletedAsync();
        await CaStoreMigration.MigrateAsync(ConnectionString);
        await CaStoreMigration.MigrateAsync(ConnectionString);
        Assert.Single(await _db.Database.GetAppliedMigrationsAsync());
        Assert.Equal(0,await _db.Set<Nonce>().CountAsync()+await _db.Set<CertificateItemInfo>().CountAsync());
    }

    [Fact]
    public async Task ANonceSavedTwiceIsConsumedOnce()
    {
        var nonce=new Nonce(Guid.NewGuid().ToString());
        await _store.SaveNonceAsync(_db,nonce,default);
        await _store.SaveNonceAsync(_db,nonce,default);
        Assert.True(await _store.TryRemoveNonceAsync(_db,nonce,default));
        Assert.False(await _store.TryRemoveNonceAsync(_db,nonce,default));
        Assert.False(await _store.TryRemoveNonceAsync(_db,new Nonce(Guid.NewGuid().ToString()),default));
    }

    [Fact]
    public async Task RevokeSetsReasonAndDateOfAStoredCertificateOnly()
    {
        await Store("01");
        Assert.True(await _store.RevokeCertificateAsync(_db,"01",X509RevocationReason.KeyCompromise,default));
        // Revoking again is expected to overwrite the reason and still return true.
        Assert.True(await _store.RevokeCertificateAsync(_db,"01",X509RevocationReason.Superseded,default));
        var certificate=await _db.Set<CertificateItemInfo>().AsNoTracking().SingleAsync();
        Assert.Equal(X509RevocationReason.Superseded,certificate.RevocationReason);
        Assert.NotNull(certificate.RevocationDate);
        Assert.False(await _store.RevokeCertificateAsync(_db,"02",X509RevocationReason.KeyCompromise,default));
    }

    [Fact]
    public async Task PagesAreOrderedBySerialAndFilteredByProfile()
    {
        // Inserted out of order so the page assertions show ordering by serial number rather than
        // by insertion.
        foreach(var (serialNumber,profileName) in new[]{("03","a"),("00",null),("02",null),("01","a"),("04",null)})await Store(serialNumber,profileName);
        foreach(var serialNumber in new[]{"01","02","03"})await _store.RevokeCertificateAsync(_db,serialNumber,X509RevocationReason.Unspecified,default);
        // A null profile selects only 00, 02 and 04; page 1 of size 2 skips two of them, leaving
        // 04.
        Assert.Equal(["04"],await Page(null,1,2,false));
        // Profile "a" holds 01 and 03, and both were revoked above.
        Assert.Equal(["01","03"],await Page("a",0,10,true));
        // Of the revoked 01, 02 and 03, only 02 has no profile.
        Assert.Equal(["02"],await Page(null,0,10,true));
        // Page times pageSize exceeds the int range here, and the read is expected to fail with
        // OverflowException.
        await Assert.ThrowsAsync<OverflowException>(()=>Page(null,int.MaxValue,2,false));
    }

    [Fact]
    public async Task IsUniqueViolationRecognisesOnlyADuplicateSerial()
    {
        await Store("01");
        Assert.True(_store.IsUniqueViolation(await Assert.ThrowsAsync<DbUpdateException>(()=>Store("01"))));
        // A NOT NULL failure is also a DbUpdateException and is expected not to count as a
        // duplicate.
        Assert.False(_store.IsUniqueViolation(await Assert.ThrowsAsync<DbUpdateException>(()=>Store("02",distinguishedName:null))));
    }

    [Fact]
    public async Task APageReadToItsEndSucceedsAndAnAbandonedOneFails()
    {
        await Store("01");
        await Store("02");
        var counted=new List<string>();
        // Enables only the instruments of the store's meter, and records the last segment of each
        // instrument name plus its first tag value.
        using var listener=new MeterListener{InstrumentPublished=(instrument,meterListener)=>{if(instrument.Meter.Name=="opencertserver.data.postgresql")meterListener.EnableMeasurementEvents(instrument);}};
        listener.SetMeasurementEventCallback<long>((instrument,_,tags,_)=>counted.Add(instrument.Name.Split('.')[^1]+" "+tags[0].Value));
        listener.Start();
        await Page(null,0,10,false);
        // Breaking after the first item abandons the enumeration, which is expected to be recorded
        // as a failure.
        await foreach(var _ in _store.ReadCertificatePage(_db,null,0,10,false,default))break;
        // Each read records an operation and then a success or failure, all tagged
        // read_certificate_page, a tag the Replace strips before comparing.
        Assert.Equal(["operations","successes","operations","failures"],counted.Select(c=>c.Replace(" read_certificate_page","")));
    }
}
