// A stand-in, not a real server: it takes the place of the web servers that PrileRo's services
// call, which can't be reached where the tests run. It is an HTTP proxy on 127.0.0.1 that answers
// CONNECT host:443, speaks TLS as that host with a certificate from a throwaway CA made at start,
// and serves HTTP/1.1 on the tunnel through the handler added for that host (BackOffice.cs,
// Sources.cs). An unknown host or path gets 404.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace PrileRo.Stubs;

public sealed record Served(string Host, string Path, string Query);

public sealed record StubRequest(string Method, string Host, string Path, string Query, Dictionary<string, string> Headers, byte[] Body)
{
    public string? Param(string name) => Query.Split('&').Select(p => p.Split('=', 2)).Where(p => p.Length == 2 && p[0] == name).Select(p => Uri.UnescapeDataString(p[1].Replace('+', ' '))).FirstOrDefault();
}

public sealed record StubResponse(int Status, string ContentType, byte[] Body)
{
    public static StubResponse Json(string json) => new(200, "application/json", Encoding.UTF8.GetBytes(json));
}

public sealed partial class StubServer : IDisposable
{
    readonly TcpListener listener = new(IPAddress.Loopback, 0);
    readonly X509Certificate2 ca;
    readonly ConcurrentDictionary<string, X509Certificate2> certs = new();
    readonly Dictionary<string, Func<StubRequest, StubResponse?>> hosts = new(StringComparer.OrdinalIgnoreCase);
    readonly List<Served> served = new();
    readonly string dataDir;
    readonly byte[] png;

    public StubServer(string dataDir)
    {
        this.dataDir = dataDir;
        png = File.ReadAllBytes(Path.Combine(dataDir, "blank.png"));
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var req = new CertificateRequest("CN=PrileRo stub CA", key, HashAlgorithmName.SHA256);
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
        ca = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        AddBackOffice();
        AddSources();
        listener.Start();
        _ = AcceptLoop();
    }

    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;
    public string CaPem => ca.ExportCertificatePem();
    /// <summary>The CA without its key, for a trust store.</summary>
    public X509Certificate2 CaCertificate => X509CertificateLoader.LoadCertificate(ca.RawData);
    public IReadOnlyList<Served> Requests { get { lock (served) return served.ToList(); } }
    /// <summary>While set, every tunnel is closed before it opens, as when the network is down.</summary>
    public bool Offline { get; set; }

    /// <summary>Adds a handler for a host; a host that has one already tries the old one first.</summary>
    public void Add(string host, Func<StubRequest, StubResponse?> handler)
    {
        if (hosts.TryGetValue(host, out var before)) hosts[host] = r => before(r) ?? handler(r);
        else hosts[host] = handler;
    }

    string Data(string file) => File.ReadAllText(Path.Combine(dataDir, file));
    /// <summary>The one blank placeholder image that every image address answers with.</summary>
    StubResponse Image => new(200, "image/png", png);

    async Task AcceptLoop()
    {
        try { while (true) { var client = await listener.AcceptTcpClientAsync(); _ = Task.Run(() => Tunnel(client)); } }
        catch (ObjectDisposedException) { }
        catch (SocketException) { }
    }

    async Task Tunnel(TcpClient client)
    {
        try
        {
            using var _ = client;
            var net = client.GetStream();
            var head = await ReadHead(net);
            var line = head?.Split("\r\n")[0].Split(' ');
            if (line == null || line.Length < 2 || line[0] != "CONNECT")
            {
                // Only CONNECT is served; a plain-HTTP request gets 405, where a forward proxy
                // would relay it.
                await net.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 405 Method Not Allowed\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
                return;
            }
            var host = line[1].Split(':')[0].ToLowerInvariant();
            if (Offline) return;
            await net.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection Established\r\n\r\n"));
            using var ssl = new SslStream(net);
            await ssl.AuthenticateAsServerAsync(CertificateFor(host));
            var stream = new BufferedStream(ssl);
            while (await ReadHead(stream) is { } request)
            {
                var lines = request.Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
                var first = lines[0].Split(' ');
                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var h in lines.Skip(1)) { var i = h.IndexOf(':'); if (i > 0) headers[h[..i].Trim()] = h[(i + 1)..].Trim(); }
                // A body is read only by Content-Length; a chunked request body is not decoded, as
                // a real HTTP/1.1 server would do.
                var body = new byte[headers.TryGetValue("Content-Length", out var length) ? int.Parse(length) : 0];
                await stream.ReadExactlyAsync(body);
                var target = first[1].Split('?', 2);
                var req = new StubRequest(first[0], host, target[0], target.Length > 1 ? target[1] : "", headers, body);
                lock (served) served.Add(new Served(host, req.Path, req.Query));
                StubResponse? res;
                try { res = hosts.TryGetValue(host, out var handler) ? handler(req) : null; }
                catch (Exception ex) { res = new StubResponse(500, "text/plain", Encoding.UTF8.GetBytes(ex.Message)); }
                res ??= new StubResponse(404, "text/plain", Encoding.UTF8.GetBytes("introuvable"));
                // The reason phrase is OK, Not Found or, for any other status such as 500, Error,
                // and no Date or Connection header is sent.
                await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {res.Status} {(res.Status == 200 ? "OK" : res.Status == 404 ? "Not Found" : "Error")}\r\nContent-Type: {res.ContentType}\r\nContent-Length: {res.Body.Length}\r\n\r\n"));
                await stream.WriteAsync(res.Body);
                await stream.FlushAsync();
            }
        }
        catch (IOException) { }
        catch (AuthenticationException) { }
    }

    static async Task<string?> ReadHead(Stream s)
    {
        var bytes = new List<byte>();
        var one = new byte[1];
        while (bytes.Count < 4 || bytes[^4] != '\r' || bytes[^3] != '\n' || bytes[^2] != '\r' || bytes[^1] != '\n')
        {
            if (await s.ReadAsync(one) == 0) return null;
            bytes.Add(one[0]);
        }
        return Encoding.ASCII.GetString(bytes.ToArray());
    }

    X509Certificate2 CertificateFor(string host) => certs.GetOrAdd(host, h =>
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var req = new CertificateRequest("CN=" + h, key, HashAlgorithmName.SHA256);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName(h);
        req.CertificateExtensions.Add(san.Build());
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        req.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, false, false));
        using var cert = req.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(29), RandomNumberGenerator.GetBytes(12));
        // Reloaded from PFX so that the key is usable by TLS on every platform.
        using var withKey = cert.CopyWithPrivateKey(key);
        return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pfx), null);
    });

    public void Dispose() => listener.Stop();
}
