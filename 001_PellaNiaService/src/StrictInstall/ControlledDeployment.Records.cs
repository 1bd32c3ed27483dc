/*
 * Reads rows from an installer database through late-bound COM calls, and declares the fixed name
 * sets and record shapes the deployment logic uses. ReadColumn opens a view on a query and
 * executes it. It then fetches records one by one, maps each through a caller-supplied delegate
 * and releases every record and the view. The two case-insensitive sets hold table names and
 * sequence-action names. The records carry file entries, jobs, pipe-based token-donor details,
 * remote authorization state and worker evidence.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using PellaNia.Core;

namespace PellaNia.Service.StrictInstall;

internal sealed partial class ControlledDeployment
{
    /// <summary>
    /// Returns values in fetch order, and an empty result gives an empty list. If read throws, that
    /// record is still released, and the view is closed before the exception propagates.
    /// </summary>
    internal static List<T> ReadColumn<T>(dynamic database, string query, Func<dynamic, T> read)
    {
        dynamic view = database.OpenView(query);
        try
        {
            view.Execute(null);
            List<T> values = [];
            for (; ; )
            {
                dynamic record = view.Fetch();
                // Fetch returns null once no rows remain, which is the only exit from the loop.
                if (record is null) break;
                try { values.Add(read(record)); }
                finally { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(record); }
            }
            return values;
        }
        finally
        {
            view.Close();
            System.Runtime.InteropServices.Marshal.FinalReleaseComObject(view);
        }
    }

    /// <summary>
    /// Matching ignores case, so "property" counts as "Property".
    /// </summary>
    private static readonly HashSet<string> RemoteMsiTables = new(StringComparer.OrdinalIgnoreCase)
    {
        "Property","Directory","Feature","Component","FeatureComponents","Registry","Media",
        "InstallExecuteSequence","File","MsiFileHash","MsiDigitalSignature",
        "MsiDigitalCertificate","AdminUISequence","AdminExecuteSequence",
        "AdvtExecuteSequence","InstallUISequence","_Validation"
    };

    private static readonly HashSet<string> RemoteMsiActions = new(StringComparer.OrdinalIgnoreCase)
    {
        "CostInitialize","FileCost","CostFinalize","InstallValidate","InstallInitialize",
        "ProcessComponents","UnpublishFeatures","RemoveRegistryValues","RemoveFiles",
        "InstallFiles","WriteRegistryValues","RegisterUser","RegisterProduct",
        "PublishFeatures","PublishProduct","InstallFinalize","ValidateProductID",
        "CreateFolders","RemoveFolders"
    };

    internal static readonly TimeSpan SilentInstallTimeout = TimeSpan.FromMinutes(15);
    private sealed record Entry(string Name, string Hash, long Size);
    /// <summary>
    /// Remote defaults to false and RemoteAuthorizationId to null, so a job built from only the
    /// first four values is non-remote.
    /// </summary>
    private sealed record Job(
        string RequestId,
        string UserSid,
        string Hash,
        string AdministratorSid,
        bool Remote = false,
        string? RemoteAuthorizationId = null);
    private sealed record TokenDonor(string RequestId, string AdministratorSid, string PipeName,
        DateTime ExpiresAtUtc);
    private sealed record RemoteAuthorization(
        string AdministratorSid,
        string Generation,
        DateTime EnabledAtUtc);
    private sealed record WorkerEvidence(string RequestId, string AdministratorSid,
        int SessionId, int WorkerProcessId, int? InstallerProcessId, bool IsSystem,
        DateTime RecordedAtUtc,
        string? InstallerUserSid = null,
        bool? InstallerIsSystem = null);
}
