/*
 * Checks JsonStore's load fallback and save, PasswordHasher's salted hashes, and reading identity,
 * signature and SHA-256 of a file that is not an executable.
 */
using PellaNia.Core.Models;
using PellaNia.Core.Security;
using PellaNia.Core.Store;

namespace PellaNia.Tests.Core;

public class StoreAndHashTests
{
    [Fact]
    public void JsonStoreFallsBackThenRoundTrips()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var store = new JsonStore<List<WhitelistEntry>>(Path.Combine(dir, "sub", "list.json"));
        // A missing file, in a folder that does not exist yet, and a whitespace-only file both
        // give the fallback value.
        Assert.Equal("fallback", store.Load(() => [new WhitelistEntry { Name = "fallback" }]).Single().Name);
        File.WriteAllText(Path.Combine(dir, "empty.json"), " ");
        Assert.Empty(new JsonStore<List<int>>(Path.Combine(dir, "empty.json")).Load(() => []));

        store.Save([new WhitelistEntry { Name = "微信", ProcessNames = ["WeChat.exe"] }]);
        // Save leaves no .tmp file behind, and the next load reads the file instead of calling the
        // fallback.
        Assert.False(File.Exists(store.Path + ".tmp"));
        var loaded = store.Load(() => throw new InvalidOperationException("不应回退"));
        Assert.Equal("WeChat.exe", loaded.Single().ProcessNames.Single());
    }

    [Fact]
    public void PasswordHashVerifiesOnlyTheRightPassword()
    {
        var hash = PasswordHasher.Hash("家人密码1");
        // Each hash is salted, so hashing twice differs; a hash with a non-hex salt or an unknown
        // scheme verifies as false rather than throwing.
        Assert.NotEqual(hash, PasswordHasher.Hash("家人密码1"));
        Assert.True(PasswordHasher.Verify("家人密码1", hash));
        Assert.False(PasswordHasher.Verify("家人密码2", hash));
        Assert.False(PasswordHasher.Verify("家人密码1", "pbkdf2-sha256$1$zz$00"));
        Assert.False(PasswordHasher.Verify("x", "md5$1$00$00"));
    }

    [Fact]
    public void FileIdentityAndSignatureWorkForAnyReadableFile()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "WeChatSetup_3.9.12.exe");
        File.WriteAllText(file, "not a PE file");
        var identity = FileIdentityReader.Read(file);
        Assert.Equal("WeChatSetup_3.9.12.exe", identity.FileName);
        Assert.Null(identity.ProductName);
        Assert.Equal(SignatureStatus.None, SignatureVerifier.Verify(file).Status);
        // The file hash is lower-case hex of SHA-256.
        Assert.Equal(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(file))).ToLowerInvariant(),
            CryptoUtil.Sha256FileSync(file));
        Assert.Throws<FileNotFoundException>(() => SignatureVerifier.Verify(file + ".missing"));
    }
}
