using System.Net;
using System.Security.Cryptography.X509Certificates;
using PrileRo.Stubs;

namespace PrileRo.Tests;

/// <summary>
/// Starts the stand-in server once, sends every HttpClient of the process through it and trusts
/// its CA until the end.
/// </summary>
public sealed class StubFixture : IDisposable
{
    public StubServer Stub { get; } = new(Path.Combine(AppContext.BaseDirectory, "data"));
    readonly X509Certificate2 ca;

    public StubFixture()
    {
        HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:" + Stub.Port);
        ca = Stub.CaCertificate;
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(ca);
    }

    public void Dispose()
    {
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Remove(ca);
        Stub.Dispose();
    }

    /// <summary>Waits, with a bound, until the condition holds.</summary>
    public static async Task<T> Eventually<T>(Func<T?> probe)
    {
        for (var i = 0; i < 100; i++) { if (probe() is { } found) return found; await Task.Delay(100); }
        throw new TimeoutException("rien reçu");
    }
}

[CollectionDefinition("stub")]
public class StubCollection : ICollectionFixture<StubFixture> { }

/// <summary>Each test starts with the stub's documents as the data files give them.</summary>
[Collection("stub")]
public abstract class StubTests
{
    protected readonly StubServer Stub;
    protected StubTests(StubFixture fixture) { Stub = fixture.Stub; Stub.Reset(); }
}
