// Stand-in for the outside servers: starts the family cloud and the HTTPS proxy on loopback and
// prints the settings that point the service at them.
using PellaNia.Stubs;

var values = args.Chunk(2).Where(pair => pair.Length == 2 && pair[0].StartsWith("--")).ToDictionary(pair => pair[0][2..], pair => pair[1]);
var defaults = new StubOptions();
var options = new StubOptions
{
    CloudPort = int.Parse(values.GetValueOrDefault("cloud-port") ?? defaults.CloudPort.ToString()),
    ProxyPort = int.Parse(values.GetValueOrDefault("proxy-port") ?? defaults.ProxyPort.ToString()),
    DataDirectory = values.GetValueOrDefault("data") ?? defaults.DataDirectory,
    PackagesDirectory = values.GetValueOrDefault("packages") ?? defaults.PackagesDirectory,
    FamilyKey = values.GetValueOrDefault("family-key") ?? defaults.FamilyKey,
    DeviceToken = values.GetValueOrDefault("device-token") ?? defaults.DeviceToken,
    ServerChanKey = values.GetValueOrDefault("serverchan-key") ?? defaults.ServerChanKey,
    PushPlusToken = values.GetValueOrDefault("pushplus-token") ?? defaults.PushPlusToken,
    VirusTotalKey = values.GetValueOrDefault("virustotal-key") ?? defaults.VirusTotalKey,
};
using var server = new StubServer(options);
server.Start();
Console.WriteLine($"CloudBaseUrl={server.CloudBaseUrl}");
Console.WriteLine($"HTTPS_PROXY={server.ProxyUrl}");
Console.WriteLine($"SSL_CERT_FILE={server.AuthorityFile}");
Console.WriteLine($"FamilyKey={options.FamilyKey} ServerChanKey={options.ServerChanKey} PushPlusToken={options.PushPlusToken} VirusTotalKey={options.VirusTotalKey}");
Console.WriteLine($"Pushes: GET {server.CloudBaseUrl}/guardian/pushes (X-Family-Key)");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.TrySetResult();
await stop.Task;
