/*
 * Checks that UpdateService.ParseManifest rejects manifests whose signature fails to verify or
 * whose JSON is malformed. Also checks that CleanupStagingAsync deletes a staged folder named by a
 * 32-digit unhyphenated GUID but leaves other names alone, even a hyphenated GUID. The cleanup
 * tests work in the program's real data directory. Each test instance therefore notes, at
 * construction, the outermost folder that did not yet exist, and Dispose removes only that folder,
 * so directories that were already there survive.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Activation;
using ActivationMarkup;

namespace VideoTools.Tests;

public class UpdateServiceTests : IDisposable
{
    private const string Payload = "{\"version\":\"9.9.9\",\"path\":\"/download/9.9.9/VideoTools.exe\",\"sha256\":\"0000000000000000000000000000000000000000000000000000000000000000\",\"size\":1}";

    private static readonly string UpdatesDirectory = Path.Combine(CloudService.DataDirectory, "updates");

    // The staging tests write into the program's own data folder: whatever of it they created goes again afterwards.
    private readonly string? createdFolder = !Directory.Exists(CloudService.DataDirectory) ? CloudService.DataDirectory
        : !Directory.Exists(UpdatesDirectory) ? UpdatesDirectory : null;

    public void Dispose()
    {
        if (createdFolder != null && Directory.Exists(createdFolder))
        {
            Directory.Delete(createdFolder, true);
        }
    }

    [Fact]
    public void ParseManifestRefusesASignatureThatDoesNotVerify()
    {
        using ECDsa otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // A fresh random key yields a well-formed, correctly sized signature over the exact
        // payload that was made by a key created only for this test.
        byte[] signature = otherKey.SignData(Encoding.UTF8.GetBytes(Payload), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        // Three candidates: a wrong-key signature, 64 zero bytes (the P1363 length for P-256, two
        // 32-byte halves), and a signature cut to its first 32 bytes; each must raise
        // InvalidDataException specifically.
        foreach (byte[] candidate in new[] { signature, new byte[64], signature[..32] })
        {
            string manifest = JsonSerializer.Serialize(new { payload = Payload, signature = Convert.ToBase64String(candidate) });
            Assert.Throws<InvalidDataException>(() => UpdateService.ParseManifest(manifest));
        }
    }

    [Theory]
    [InlineData("")]
    [InlineData("[]")]
    [InlineData("{}")]
    [InlineData("{\"payload\":\"{}\"}")]
    [InlineData("{\"payload\":\"{}\",\"signature\":\"not base64!\"}")]
    public void ParseManifestRefusesAMalformedManifest(string manifest)
    {
        // Any exception type is accepted because these inputs fail at different stages: empty
        // text, an array, missing fields, or undecodable base64.
        Assert.ThrowsAny<Exception>(() => UpdateService.ParseManifest(manifest));
    }

    [Theory]
    [InlineData("not-a-staging-id")]
    [InlineData("0f8fad5b-d9cb-469f-a165-70867728950e")]
    public async Task CleanupStagingIgnoresAnIdThatIsNotAStagingId(string id)
    {
        string folder = Directory.CreateDirectory(Path.Combine(UpdatesDirectory, id)).FullName;
        try
        {
            await UpdateService.CleanupStagingAsync(id);
            Assert.True(Directory.Exists(folder));
        }
        finally
        {
            // The folder is expected to survive cleanup, so the test removes it itself; this
            // non-recursive delete requires it to still be empty.
            Directory.Delete(folder);
        }
    }

    [Fact]
    public async Task CleanupStagingRemovesAStagedFolder()
    {
        // Format "N" gives 32 hex digits with no hyphens, unlike the hyphenated GUID that the
        // other test shows being ignored.
        string stagingId = Guid.NewGuid().ToString("N");
        string folder = Directory.CreateDirectory(Path.Combine(UpdatesDirectory, stagingId)).FullName;
        foreach (string file in new[] { "manifest.json", "plan.json", "VideoTools.Update.exe" })
        {
            File.WriteAllText(Path.Combine(folder, file), "{}");
        }

        await UpdateService.CleanupStagingAsync(stagingId);
        // The folder held files, so passing requires cleanup to remove its contents as well as the
        // folder.
        Assert.False(Directory.Exists(folder));
    }
}
