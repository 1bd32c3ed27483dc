/*
 * Event kinds and one flat record shape for install trace replay; fields a kind does not use keep
 * their defaults, such as Offset -1.
 */
namespace PellaNia.Service.StrictInstall;

enum InstallTraceKind
{
    Root, ProcessStart, ThreadStart, Open, Name, Write, Mutation, Close, ThreadStop, ProcessStop
}

sealed record InstallTraceRecord(
    long Timestamp,
    InstallTraceKind Kind,
    int ProcessId = 0,
    int ParentId = 0,
    int ThreadId = 0,
    ulong FileObject = 0,
    ulong FileKey = 0,
    string? Path = null,
    long Offset = -1,
    long Size = 0);
