/*
 * Exercises the two local endpoints and the strict command line, all over a ServiceHost's
 * dispatcher. The pipe test keeps one client connection open and expects exactly one JSON reply
 * line per request line, even after malformed input. The HTTP test checks that the same request is
 * refused without the token header and answered with it. The command-line test captures standard
 * output and error around Program.Main and restores them afterwards.
 */
using System.IO.Pipes;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using PellaNia.Core.Protocol;
using PellaNia.Service;
using PellaNia.Service.Rpc;

namespace PellaNia.Tests.Service;

public class EndpointTests
{
    [Fact]
    public async Task PipeServerAnswersOneLinePerRequest()
    {
        var host = new ServiceHost();
        using var stop = new CancellationTokenSource();
        // The server gets the token from stop, and stop.Cancel at the end of the test is the only
        // signal it receives.
        new PipeServer(host.Dispatcher, NullLogger<PipeServer>.Instance).Run(stop.Token);
        await using var client = new NamedPipeClientStream(".", PipeServer.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await client.ConnectAsync(5000);
        using var reader = new StreamReader(client);
        await using var writer = new StreamWriter(client) { AutoFlush = true };
        await writer.WriteLineAsync("""{"type":"get-status"}""");
        // Each request gets exactly one line back, so ReadLineAsync returns one whole JSON reply
        // with its "ok" flag.
        var status = JsonDocument.Parse((await reader.ReadLineAsync())!).RootElement;
        Assert.True(status.GetProperty("ok").GetBoolean());
        // Malformed input still gets its own reply line on the same connection, with ok false, so
        // later requests on it could still be answered.
        await writer.WriteLineAsync("not json");
        Assert.False(JsonDocument.Parse((await reader.ReadLineAsync())!).RootElement.GetProperty("ok").GetBoolean());
        stop.Cancel();
    }

    [Fact]
    public async Task LocalApiNeedsTheTokenFromItsFile()
    {
        var host = new ServiceHost();
        new LocalApiServer(host.Dispatcher, NullLogger<LocalApiServer>.Instance).Start();
        // Trimmed so a trailing newline or space in the file does not become part of the header
        // value.
        var token = File.ReadAllText(AppConstants.LocalApiTokenFile).Trim();
        using var http = new HttpClient();
        // Sent with no X-PellaNia-Token header at all, so it is expected to get 401.
        var refused = await http.PostAsync(AppConstants.LocalApiBaseUrl + "api", new StringContent("""{"type":"get-status"}"""));
        Assert.Equal(401, (int)refused.StatusCode);
        using var request = new HttpRequestMessage(HttpMethod.Post, AppConstants.LocalApiBaseUrl + "api") { Content = new StringContent("""{"type":"get-status"}""") };
        request.Headers.Add("X-PellaNia-Token", token);
        var reply = JsonDocument.Parse(await (await http.SendAsync(request)).Content.ReadAsStringAsync()).RootElement;
        // The dispatcher's reply nests the status under data.status, and a fresh host is expected
        // to report 18 whitelist entries.
        Assert.Equal(18, reply.GetProperty("data").GetProperty("status").GetProperty("whitelistCount").GetInt32());
    }

    [Fact]
    public void StrictCommandLineTurnsTheResponseIntoExitCodeAndOutput()
    {
        var output = new StringWriter();
        var error = new StringWriter();
        // Both writers are saved first so that the finally block can put them back even when the
        // assertion throws.
        var (oldOut, oldError) = (Console.Out, Console.Error);
        Console.SetOut(output);
        Console.SetError(error);
        try
        {
            // Off Windows there is no administrator token, so the command is refused with its message.
            Assert.Equal(1, Program.Main(["--strict-status"]));
        }
        finally
        {
            Console.SetOut(oldOut);
            Console.SetError(oldError);
        }
        // The refusal goes only to standard error: standard output stays empty and the exit code
        // is 1.
        Assert.Equal("", output.ToString());
        Assert.NotEqual("", error.ToString());
    }
}
