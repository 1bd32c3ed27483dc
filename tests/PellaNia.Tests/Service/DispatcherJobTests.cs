/*
 * Drives the service's dispatcher through ServiceHost, calling named methods such as get-status or
 * create-request with a payload and a guardian password, and checks both the reply and the
 * StateStore behind it. Calls made with password: null show which methods work without the
 * guardian password: reading status, requests, events and software, creating a request, approving
 * by code, cancelling, and setting a password when none exists. StrictUploadTests covers the path
 * that stages an uploaded installer for a protected account.
 */
using System.Text.Json;
using PellaNia.Core.Models;
using PellaNia.Core.Protocol;
using PellaNia.Core.Security;
using PellaNia.Service.Runtime;

namespace PellaNia.Tests.Service;

public class DispatcherJobTests
{
    [Fact]
    public void StatusReportsTheStoreAndStrictMode()
    {
        // A fresh host has 18 whitelist entries, no password, and strict protection in legacy
        // mode.
        var data = new ServiceHost().Ok("get-status", password: null);
        Assert.Equal(18, data.GetProperty("status").GetProperty("whitelistCount").GetInt32());
        Assert.False(data.GetProperty("status").GetProperty("passwordSet").GetBoolean());
        Assert.Equal("legacy", data.GetProperty("strictProtection").GetProperty("mode").GetString());
    }

    [Fact]
    public void PasswordIsSetVerifiedAndNeededToChangeIt()
    {
        var host = new ServiceHost().WithPassword();
        Assert.True(host.Ok("verify-password", password: ServiceHost.Password).GetProperty("valid").GetBoolean());
        Assert.False(host.Ok("verify-password", password: "wrong-pass").GetProperty("valid").GetBoolean());
        // Changing the password needs the current one, and a three-character new password is
        // refused even with it.
        Assert.False(host.Call("set-password", new SetPasswordPayload("another-1"), "wrong-pass").Ok);
        Assert.False(host.Call("set-password", new SetPasswordPayload("123"), ServiceHost.Password).Ok);
        host.Ok("set-password", new SetPasswordPayload("another-1"));
        Assert.True(host.Ok("verify-password", password: "another-1").GetProperty("valid").GetBoolean());
    }

    [Fact]
    public void PasswordClearedByAnotherProcessIsTakenInAndANewOneSet()
    {
        var host = new ServiceHost().WithPassword();
        // Nothing changed since the host loaded, so there is no reload.
        Assert.False(host.Store.ReloadConfigIfChanged());
        Thread.Sleep(50);
        // What --reset-guardian-password and the emergency recovery do from their own process.
        var other = new StateStore(host.Root);
        other.ReloadAll();
        other.Config.GuardianPasswordHash = "";
        other.SaveConfig();
        // The host picks up the config another StateStore rewrote; with the hash emptied no
        // password is set, so set-password works with none given and the new hash on disk replaces
        // the old.
        Assert.True(host.Store.ReloadConfigIfChanged());
        Assert.False(host.Ok("get-status", password: null).GetProperty("status").GetProperty("passwordSet").GetBoolean());
        host.Ok("set-password", new SetPasswordPayload("after-reset-1"), null);
        var onDisk = new StateStore(host.Root);
        onDisk.ReloadAll();
        Assert.True(PasswordHasher.Verify("after-reset-1", onDisk.Config.GuardianPasswordHash!));
        Assert.False(PasswordHasher.Verify(ServiceHost.Password, onDisk.Config.GuardianPasswordHash!));
    }

    [Fact]
    public void SettingsChangeNeedsThePassword()
    {
        var host = new ServiceHost();
        // Settings cannot change before a password exists (尚未设置, not yet set), and a wrong
        // password gives its own error.
        Assert.Contains("尚未设置", host.Call("set-config", new SetConfigPayload { TempPermitMinutes = 10 }).Error);
        host.WithPassword();
        Assert.Equal("守护人密码不正确", host.Call("set-config", new SetConfigPayload { TempPermitMinutes = 10 }, "nope-nope").Error);
        // The push channel is trimmed and lower-cased to pushplus, and the out-of-range -1 for
        // request expiry leaves 48 stored.
        var view = host.Ok("set-config", new SetConfigPayload { TempPermitMinutes = 10, ProtectionEnabled = true, PushChannel = " PushPlus ", RequestExpiresHours = -1 });
        Assert.Equal(10, view.GetProperty("tempPermitMinutes").GetInt32());
        Assert.Equal("pushplus", host.Store.Config.PushChannel);
        Assert.Equal(48, host.Store.Config.RequestExpiresHours);
        Assert.True(host.Store.Config.ProtectionEnabled);
    }

    [Fact]
    public void WhitelistSaveAndRemoveReapplySrpInDryRun()
    {
        var host = new ServiceHost().WithPassword();
        host.Ok("set-config", new SetConfigPayload { ProtectionEnabled = true });
        // written counts the SRP rules applied in dry run; one entry with one path pattern adds
        // exactly one unrestricted path rule, and removing the entry brings the count back.
        var before = host.Ok("reload-policy").GetProperty("written").GetInt32();
        var entry = new WhitelistEntry { Id = "mine", Name = "记事本加强版", PathPatterns = [@"C:\Tools\Notes\*"] };
        Assert.Equal(19, host.Ok("save-whitelist-entry", new SaveWhitelistEntryPayload(entry)).GetArrayLength());
        Assert.Equal(before + 1, host.Ok("reload-policy").GetProperty("written").GetInt32());
        Assert.Contains(host.Engine.BuildRules(), rule => rule.PathPattern == @"C:\Tools\Notes\*" && rule.Level == SafetyLevel.Unrestricted);
        Assert.Equal(18, host.Ok("remove-whitelist", new RemoveWhitelistPayload("mine")).GetArrayLength());
        Assert.Equal(before, host.Ok("reload-policy").GetProperty("written").GetInt32());
    }

    [Fact]
    public void RequestIsCreatedListedAndApprovedByItsCode()
    {
        var host = new ServiceHost();
        var file = host.WriteFile("NotesSetup_2.1.exe");
        // The guessed name drops the setup suffix and version, and creating the request records an
        // awaiting-approval event.
        var created = host.Ok("create-request", new CreateRequestPayload(file, null, null), null);
        var id = created.GetProperty("id").GetString()!;
        Assert.Equal("Notes", created.GetProperty("softwareName").GetString());
        Assert.Contains(host.Ok("get-requests", password: null).EnumerateArray(), r => r.GetProperty("id").GetString() == id);
        Assert.Equal(BlockAction.AwaitingApproval, host.Store.Events.Single().Action);

        var request = host.Store.FindRequest(id)!;
        // Picks a code that surely differs from the real one.
        var wrong = request.ApprovalCode == "000000" ? "111111" : "000000";
        Assert.Contains("不正确", host.Call("approve-by-code", new ApproveByCodePayload(id, wrong)).Error);
        Assert.Equal(1, request.WrongCodeTries);
        // Surrounding spaces are trimmed from the code; approval adds a hash permit rule tagged
        // with the request id whose hash is the file's SHA-256.
        host.Ok("approve-by-code", new ApproveByCodePayload(id, " " + request.ApprovalCode + " "), null);
        Assert.Equal(RequestStatus.Approved, request.Status);
        var permit = Assert.Single(host.Engine.BuildRules(), rule => rule.Tag == "permit:" + id);
        Assert.Equal(SrpRuleKind.Hash, permit.Kind);
        Assert.Equal(request.Sha256, Convert.ToHexString(permit.Hash!).ToLowerInvariant());
    }

    [Fact]
    public void FifthWrongCodeCancelsThePendingRequest()
    {
        var host = new ServiceHost();
        var id = host.Ok("create-request", new CreateRequestPayload(host.WriteFile("tool.exe"), null, null), null).GetProperty("id").GetString()!;
        var request = host.Store.FindRequest(id)!;
        var wrong = request.ApprovalCode == "000000" ? "111111" : "000000";
        // Four wrong codes are allowed; the fifth cancels the request, after which even the right
        // code is refused as ended.
        for (var i = 0; i < 4; i++) host.Call("approve-by-code", new ApproveByCodePayload(id, wrong));
        Assert.Contains("尝试次数太多", host.Call("approve-by-code", new ApproveByCodePayload(id, wrong)).Error);
        Assert.Equal(RequestStatus.Cancelled, request.Status);
        Assert.Contains("申请已结束", host.Call("approve-by-code", new ApproveByCodePayload(id, request.ApprovalCode!)).Error);
    }

    [Fact]
    public void CancelEndsOnlyPendingRequests()
    {
        var host = new ServiceHost().WithPassword();
        var id = host.Ok("create-request", new CreateRequestPayload(host.WriteFile("a.exe"), null, null)).GetProperty("id").GetString()!;
        host.Ok("cancel-request", new CancelRequestPayload(id), null);
        Assert.Equal(RequestStatus.Cancelled, host.Store.FindRequest(id)!.Status);
        var other = host.Ok("create-request", new CreateRequestPayload(host.WriteFile("b.exe", "other"), null, null)).GetProperty("id").GetString()!;
        host.Ok("decide-request", new DecideRequestPayload(other, true, null));
        // Cancelling after approval still replies Ok but leaves the request approved.
        host.Ok("cancel-request", new CancelRequestPayload(other), null);
        Assert.Equal(RequestStatus.Approved, host.Store.FindRequest(other)!.Status);
    }

    [Fact]
    public void EventsAndSoftwareListsAreNewestFirst()
    {
        var host = new ServiceHost();
        host.Store.AddEvent(new BlockedEvent { ProcessName = "old.exe" });
        host.Store.AddEvent(new BlockedEvent { ProcessName = "new.exe" });
        // Software entries are inserted at the front, matching newest-first order; events added
        // later come first in get-events.
        host.Store.Software.Insert(0, new NewSoftwareEvent { DisplayName = "记账本" });
        Assert.Equal("new.exe", host.Ok("get-events", password: null)[0].GetProperty("processName").GetString());
        Assert.Equal("记账本", host.Ok("get-software", password: null).EnumerateArray().Single().GetProperty("displayName").GetString());
    }

    [Fact]
    public void ResetTurnsProtectionOffAndReloadReappliesRules()
    {
        var host = new ServiceHost().WithPassword();
        host.Ok("set-config", new SetConfigPayload { ProtectionEnabled = true });
        Assert.True(host.Ok("reload-policy").GetProperty("written").GetInt32() > 0);
        // Reset with false turns protection off, so no rule is written on reload; a wrong password
        // refuses the reset.
        host.Ok("reset-policy", new ResetPolicyPayload(false));
        Assert.False(host.Store.Config.ProtectionEnabled);
        Assert.Equal(0, host.Ok("reload-policy").GetProperty("written").GetInt32());
        Assert.False(host.Call("reset-policy", new ResetPolicyPayload(true), "bad-password").Ok);
    }

    [Fact]
    public void DiagnosticsRedactSecretsFromLogs()
    {
        var host = new ServiceHost().WithPassword();
        host.Ok("set-config", new SetConfigPayload { FamilyKey = "family-secret-key", VirusTotalApiKey = "vt-secret-123456" });
        Directory.CreateDirectory(Path.Combine(host.Root, "logs"));
        // The log holds the family key and a device token; the export must still list service.log
        // while none of the three secrets appears.
        File.WriteAllText(Path.Combine(host.Root, "logs", "service.log"), "sent family-secret-key and X-Device-Token: abcdef123 ok");
        var text = host.Ok("export-diagnostics").GetRawText();
        Assert.DoesNotContain("family-secret-key", text);
        Assert.DoesNotContain("vt-secret-123456", text);
        Assert.DoesNotContain("abcdef123", text);
        Assert.Contains("service.log", text);
    }

    [Fact]
    public void UnknownMethodAndStrictPauseWithoutStateFail()
    {
        var host = new ServiceHost().WithPassword();
        // Unknown methods fail with a message starting 未知方法 (unknown method); pausing strict mode
        // fails while it is legacy and leaves it so.
        Assert.StartsWith("未知方法", host.Call("no-such-method").Error);
        Assert.False(host.Call("pause-strict", new PauseStrictPayload(30), ServiceHost.Password).Ok);
        Assert.Equal("legacy", host.Store.StrictProtection.Mode);
    }
}

public class StrictUploadTests
{
    /// <summary>
    /// A normal user account SID used as the protected account.
    /// </summary>
    private const string Sid = "S-1-5-21-1111111111-2222222222-3333333333-1001";

    [Fact]
    public void UploadIsStagedUnderItsRequestIdForTheProtectedAccountOnly()
    {
        var host = new ServiceHost();
        var bytes = "MZ installer"u8.ToArray();
        // While strict protection is legacy, the upload is refused with an error reply rather than
        // an exception.
        Assert.False(host.Dispatcher.SubmitStrictRequest(new MemoryStream(bytes), "Notes.exe", Sid, bytes.Length, null, null).Ok);

        host.Store.StrictProtection = new StrictPolicyView("enforced", Sid);
        // The folder part ..\ is stripped from the name; the request needs a guardian install as
        // the original user, the bytes are staged unchanged, and a six-character approval code is
        // set.
        var reply = host.Dispatcher.SubmitStrictRequest(new MemoryStream(bytes), @"..\NotesSetup.exe", Sid, bytes.Length, "dl.example.org", null);
        Assert.True(reply.Ok, reply.Error);
        var request = host.Store.FindRequest(reply.Data!.Value.GetProperty("id").GetString()!)!;
        Assert.True(request.RequiresGuardianInstall && request.InstallAsOriginalUser);
        Assert.Equal("NotesSetup.exe", request.OriginalFileName);
        Assert.True(PellaNia.Service.StrictInstall.StrictCodeInstall.IsStagedPath(host.Root, request.FilePath, "Exe"));
        Assert.Equal(bytes, File.ReadAllBytes(request.FilePath));
        Assert.Equal(6, request.ApprovalCode!.Length);

        // A .zip name, or a declared length one byte longer than the stream, throws
        // InvalidDataException, and neither leaves a file in staging.
        Assert.Throws<InvalidDataException>(() => host.Dispatcher.SubmitStrictRequest(new MemoryStream(bytes), "notes.zip", Sid, bytes.Length, null, null));
        Assert.Throws<InvalidDataException>(() => host.Dispatcher.SubmitStrictRequest(new MemoryStream(bytes), "short.exe", Sid, bytes.Length + 1, null, null));
        Assert.Single(Directory.GetFiles(Path.Combine(host.Root, "strict-install-staging")));
    }
}
