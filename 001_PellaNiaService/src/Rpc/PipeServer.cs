/*
 * Serves newline-delimited JSON over a local named pipe. Run starts a fixed number of background
 * accept loops, and each loop owns one pipe instance at a time. Serve then reads requests line by
 * line, passes each to the shared PipeDispatcher and writes exactly one reply line per request
 * line, so one connection can carry many requests in order.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using PellaNia.Core.Protocol;

namespace PellaNia.Service.Rpc;

/// <summary>
/// 命名管道 PellaNiaPipe：每行一个 PipeRequest 的 JSON，逐行回复 PipeReply，与本地 API 共用同一个分发器。
/// </summary>
public sealed class PipeServer
{
    public const string PipeName = "PellaNiaPipe";
    private const int MaxInstances = 4;
    private const int MaxLineBytes = 1024 * 1024;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly PipeDispatcher _dispatcher;
    private readonly ILogger<PipeServer> _logger;

    public PipeServer(PipeDispatcher dispatcher, ILogger<PipeServer> logger)
    {
        _dispatcher = dispatcher;
        _logger = logger;
    }

    /// <summary>在后台接受连接，立即返回。</summary>
    public void Run(CancellationToken stoppingToken)
    {
        // Starts one accept loop per allowed instance, so up to MaxInstances clients can be
        // connected at once; the tasks are not awaited and end when the token is cancelled.
        for (var i = 0; i < MaxInstances; i++)
            _ = Task.Run(() => AcceptLoop(stoppingToken), stoppingToken);
        _logger.LogInformation("命名管道已启动：{Pipe}", PipeName);
    }

    private async Task AcceptLoop(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await using var pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, MaxInstances,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync(stoppingToken);
                await Serve(pipe, stoppingToken);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(ex, "命名管道连接异常");
                // After an IO or access failure the loop waits a second before creating a new
                // instance. The continuation swallows cancellation, so a stop during the pause
                // exits through the while condition instead of an exception.
                await Task.Delay(1000, stoppingToken).ContinueWith(_ => { });
            }
        }
    }

    private async Task Serve(Stream pipe, CancellationToken stoppingToken)
    {
        using var reader = new StreamReader(pipe, new UTF8Encoding(false), false, 4096, leaveOpen: true);
        await using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, leaveOpen: true) { AutoFlush = true };
        while (await reader.ReadLineAsync(stoppingToken) is { } line)
        {
            PipeReply reply;
            // The line has already been read in full when it is measured. An oversized line gets a
            // failure reply, and the connection stays open for the next line.
            if (Encoding.UTF8.GetByteCount(line) > MaxLineBytes) reply = PipeReply.Fail("请求过大");
            else
            {
                try
                {
                    reply = JsonSerializer.Deserialize<PipeRequest>(line, Json) is { } request
                        ? _dispatcher.Handle(request) : PipeReply.Fail("无法解析请求");
                }
                catch (Exception ex)
                {
                    reply = PipeReply.Fail("处理出错：" + ex.Message);
                }
            }
            await writer.WriteLineAsync(JsonSerializer.Serialize(reply, Json));
        }
    }
}
