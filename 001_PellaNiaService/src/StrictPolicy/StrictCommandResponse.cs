namespace PellaNia.Service.StrictPolicy;

/// <summary>命令执行结果。</summary>
/// <param name="ExitCode">退出码。</param>
/// <param name="Output">返回给调用方的输出。</param>
/// <param name="Error">错误信息。</param>
internal sealed record StrictCommandResponse(int ExitCode, string Output, string Error);
