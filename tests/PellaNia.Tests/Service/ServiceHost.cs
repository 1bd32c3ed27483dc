/*
 * Builds the service's parts over a fresh temporary folder and calls the dispatcher directly, with
 * no pipe in between. The StateStore is loaded first and the optional prepare callback runs before
 * any other part is built. The engine, cloud sync, approval manager, updater and dispatcher are
 * then built in order, each taking the parts built before it. Call and Ok wrap a request type,
 * payload and password into a PipeRequest for Dispatcher.Handle.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using PellaNia.Core.Protocol;
using PellaNia.Service.Rpc;
using PellaNia.Service.Runtime;

namespace PellaNia.Tests.Service;

/// <summary>The service's parts joined as ServiceWorker joins them, over a temporary data root in dry run.</summary>
internal sealed class ServiceHost
{
    public const string Password = "family-123";
    /// <summary>
    /// Web defaults give camelCase property names, so payload records serialize the way the
    /// dispatcher's JSON expects.
    /// </summary>
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    public ServiceHost(Action<StateStore>? prepare = null)
    {
        Root = Directory.CreateTempSubdirectory("pellania-").FullName;
        Store = new StateStore(Root);
        Store.ReloadAll();
        // prepare runs after ReloadAll, so its config changes are not overwritten by the reload,
        // and before any service is built.
        prepare?.Invoke(Store);
        Engine = new SrpEngine(Store, dryRun: true);
        Cloud = new CloudSyncService(Store, NullLogger<CloudSyncService>.Instance, new HttpClient());
        Approval = new ApprovalManager(Store, Engine, Cloud, NullLogger<ApprovalManager>.Instance);
        Updater = new AutoUpdateService(Store, NullLogger<AutoUpdateService>.Instance, new HttpClient());
        Dispatcher = new PipeDispatcher(Store, Engine, Approval, Cloud, NullLogger<PipeDispatcher>.Instance, Updater);
    }

    public string Root { get; }
    public StateStore Store { get; }
    public SrpEngine Engine { get; }
    public CloudSyncService Cloud { get; }
    public ApprovalManager Approval { get; }
    public AutoUpdateService Updater { get; }
    public PipeDispatcher Dispatcher { get; }

    /// <summary>
    /// The payload is turned into a JsonElement with the Web options; a null payload stays null in
    /// the request.
    /// </summary>
    public PipeReply Call(string type, object? payload = null, string? password = null) => Dispatcher.Handle(new PipeRequest
    {
        Type = type,
        Payload = payload is null ? null : JsonSerializer.SerializeToElement(payload, Web),
        Password = password,
    });

    /// <summary>
    /// Password is sent by default, and callers pass null to send none. A failed reply fails the
    /// test with the reply's error text; otherwise Data is returned.
    /// </summary>
    public JsonElement Ok(string type, object? payload = null, string? password = Password)
    {
        var reply = Call(type, payload, password);
        Assert.True(reply.Ok, reply.Error);
        return reply.Data!.Value;
    }

    public ServiceHost WithPassword()
    {
        // Sent with no password, since it is what sets the first one.
        Ok("set-password", new SetPasswordPayload(Password), null);
        return this;
    }

    public string WriteFile(string name, string content = "installer bytes")
    {
        // Files go under Root/downloads, which is created if it does not exist yet.
        var path = Path.Combine(Directory.CreateDirectory(Path.Combine(Root, "downloads")).FullName, name);
        File.WriteAllText(path, content);
        return path;
    }
}
