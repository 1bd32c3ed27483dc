/*
 * Immutable progress snapshot for one remote install request: its stage, the user-facing message
 * and next step, and optional exit, reboot, interaction and application details.
 */
namespace PellaNia.Core.Models;
public sealed record RemoteInstallProgress(
    string RequestId,
    RemoteInstallStage Stage,
    string Message,
    string NextStep,
    int? ExitCode = null,
    bool RebootRequired = false,
    InstallInteraction? Interaction = null,
    IReadOnlyList<RemoteInstallApplication>? Applications = null);
