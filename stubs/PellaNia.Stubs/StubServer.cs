// Stand-in for the outside servers the service talks to: the family cloud over plain http on
// loopback, and ServerChan, PushPlus, VirusTotal and the update download behind an HTTPS proxy
// (HTTPS_PROXY) that terminates TLS with certificates from its own certificate authority.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PellaNia.Stubs;

public sealed record StubOptions
{
    public int CloudPort { get; init; } = 5080;
    public int ProxyPort { get; init; } = 5081;
    public string DataDirectory { get; init; } = "stub-data";
    public string PackagesDirectory { get; init; } = "stub-packages";
    public string FamilyKey { get; init; } = "family-key-demo";
    public string DeviceToken { get; init; } = "device-token-demo";
    public string ServerChanKey { get; init; } = "SCT-demo-key";
    public string PushPlusToken { get; init; } = "pushplus-demo-token";
    public string VirusTotalKey { get; init; } = string.Concat(Enumerable.Repeat("0123456789abcdef", 4));
    public string VirusTotalRecords { get; init; } = Path.Combine(AppContext.BaseDirectory, "virustotal-records.json");
    /// <summary>Where the certificate authority's PEM is written; by default in the data directory.</summary>
    public string? AuthorityFile { get; init; }
}

public sealed class StubServer : IDisposable
{
    public const string DownloadHost = "download.pellania.test";
    private readonly TcpListener _cloud;
    private readonly TcpListener _proxy;
    private readonly X509Certificate2 _authority;
    private readonly RSA _authorityKey = RSA.Create(2048);
    private readonly ConcurrentDictionary<string, X509Certificate2> _leaves = new(StringComparer.OrdinalIgnoreCase);
    private readonly CancellationTokenSource _stop = new();

    public StubServer(StubOptions options)
    {
        Options = options;
        Directory.CreateDirectory(options.DataDirectory);
        var request = new CertificateRequest("CN=PellaNia Stub Authority", _authorityKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        _authority = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        AuthorityFile = Path.GetFullPath(options.AuthorityFile ?? Path.Combine(options.DataDirectory, "stub-authority.pem"));
        Directory.CreateDirectory(Path.GetDirectoryName(AuthorityFile)!);
        File.WriteAllText(AuthorityFile, _authority.ExportCertificatePem());
        Outside = new OutsideServices(options);
        Cloud = new FamilyCloud(options, Outside);
        _cloud = new TcpListener(IPAddress.Loopback, options.CloudPort);
        _proxy = new TcpListener(IPAddress.Loopback, options.ProxyPort);
    }

    public StubOptions Options { get; }
    public FamilyCloud Cloud { get; }
    public OutsideServices Outside { get; }
    /// <summary>PEM of the certificate authority; SSL_CERT_FILE points the service at it.</summary>
    public string AuthorityFile { get; }
    public string CloudBaseUrl => $"http://127.0.0.1:{((IPEndPoint)_cloud.LocalEndpoint).Port}";
    public string ProxyUrl => $"http://127.0.0.1:{((IPEndPoint)_proxy.LocalEndpoint).Port}";

    public void Start()
    {
        _cloud.Start();
        _proxy.Start();
        _ = AcceptAsync(_cloud, ServeCloudAsync);
        _ = AcceptAsync(_proxy, ServeProxyAsync);
    }

    private async Task AcceptAsync(TcpListener listener, Func<TcpClient, Task> serve)
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(_stop.Token); }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException) { return; }
            _ = Task.Run(async () =>
            {
                using (client)
                {
                    try { await serve(client); }
                    catch (Exception ex) { Console.Error.WriteLine("stand-in: " + ex.Message); }
                }
            });
        }
    }

    private async Task ServeCloudAsync(TcpClient client)
    {
        var stream = client.GetStream();
        // Only one request is read and answered on each connection, which is then closed, so a
        // client that reuses a keep-alive connection gets nothing more, unlike a usual http
        // server.
        if (await StubHttp.ReadAsync(stream, null) is { } request)
            await StubHttp.WriteAsync(stream, Cloud.Handle(request));
    }

    /// <summary>CONNECT host:443 is answered, then TLS is terminated with a certificate for that host.</summary>
    private async Task ServeProxyAsync(TcpClient client)
    {
        var stream = client.GetStream();
        var head = await StubHttp.ReadHeadAsync(stream);
        var parts = head?.Split("\r\n")[0].Split(' ');
        // Any method other than CONNECT gets a 405 here, where a general forward proxy would also
        // relay plain http requests.
        if (parts is not ["CONNECT", var target, _])
        {
            await StubHttp.WriteAsync(stream, StubResponse.Json(405, new { error = "only CONNECT is proxied" }));
            return;
        }
        var host = target.Split(':')[0];
        await stream.WriteAsync("HTTP/1.1 200 Connection Established\r\n\r\n"u8.ToArray());
        await using var tls = new SslStream(stream);
        await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = Leaf(host) });
        if (await StubHttp.ReadAsync(tls, host) is { } request)
            await StubHttp.WriteAsync(tls, Outside.Handle(request));
    }

    private X509Certificate2 Leaf(string host) => _leaves.GetOrAdd(host, name =>
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=" + name, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName(name);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(_authority, true, false));
        using var signed = request.Create(_authority, DateTimeOffset.UtcNow.AddDays(-1),
            DateTimeOffset.UtcNow.AddDays(30), RandomNumberGenerator.GetBytes(12));
        return X509CertificateLoader.LoadPkcs12(signed.CopyWithPrivateKey(key).Export(X509ContentType.Pkcs12), null);
    });

    public void Dispose()
    {
        _stop.Cancel();
        _cloud.Stop();
        _proxy.Stop();
    }
}
