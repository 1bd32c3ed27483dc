/*
 * Immutable positional records for an install command, a user session, and a process result that
 * keeps the sessions present at start.
 */
using System.Collections.Generic;
using PellaNia.Core.Models;

namespace PellaNia.Service.StrictInstall;

/// <summary>
/// Active is true unless the caller passes false.
/// </summary>
internal sealed record InstallSession(int SessionId, string UserSid, bool AdministratorAccount, bool Active = true);
/// <summary>
/// Generated record equality compares SessionsAtStart by reference, not element by element.
/// </summary>
internal sealed record RemoteProcessResult(
    int ExitCode, int ProcessId, string OwnerSid, int SessionId, IReadOnlyList<InstallSession> SessionsAtStart,
    bool UnfinishedChildren, bool Elevated, bool SandboxInert);
/// <summary>
/// ApprovedInstaller is true unless the caller passes false.
/// </summary>
internal sealed record RemoteProcessCommand(
    string Executable, string Arguments, string WorkingDirectory, InstallScope Scope, InstallPresentation Presentation,
    string UserSid, IReadOnlyDictionary<string, string> Environment, bool ApprovedInstaller = true);
