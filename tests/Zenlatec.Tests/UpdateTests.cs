/*
 * Checks release verification and installation. The first test signs manifests with a freshly made
 * key through Server.SignedManifest and expects Updates.Verify to return the manifest. It also
 * expects Verify to refuse an altered payload, a plain-HTTP link and schema 2, and VerifyArchive
 * to refuse a wrong size or hash. The second test runs the updater's Update on temporary folders,
 * first with a tampered archive and then with the restored one.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using Zenlatec.Core;
using Zenlatec.Stubs;

namespace Zenlatec.Tests;

public class UpdateTests
{
    /// <summary>
    /// The manifest hashes and measures the bytes it is given, so VerifyArchive on those bytes
    /// passes.
    /// </summary>
    private static ReleaseManifest Manifest(byte[] zip,string url="https://127.0.0.1/release/release.zip",int schema=1)=>new("1.1.0",url,Convert.ToHexString(SHA256.HashData(zip)),zip.Length,schema,"Term reports");

    [Fact]
    public void VerifyChecksSignatureManifestAndArchive()
    {
        using var key=RSA.Create(2048);var privateKey=key.ExportPkcs8PrivateKeyPem();var publicKey=key.ExportSubjectPublicKeyInfoPem();
        var zip=new byte[]{1,2,3,4};var manifest=Manifest(zip);
        Assert.Equal(manifest,Updates.Verify(Server.SignedManifest(privateKey,manifest),publicKey));
        var signed=Json.Read<SignedRelease>(Server.SignedManifest(privateKey,manifest));
        // The payload is re-encoded with Size 3 while the old signature is kept, so the signature
        // no longer matches.
        var changed=Json.Write(signed with{Payload=Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(Json.Write(manifest with{Size=3})))});
        Assert.Throws<CryptographicException>(()=>Updates.Verify(changed,publicKey));
        // The link is signed properly, but a plain-HTTP download address is still refused.
        Assert.Throws<InvalidDataException>(()=>Updates.Verify(Server.SignedManifest(privateKey,Manifest(zip,"http://127.0.0.1/release.zip")),publicKey));
        Assert.Throws<InvalidDataException>(()=>Updates.Verify(Server.SignedManifest(privateKey,Manifest(zip,schema:2)),publicKey));

        var path=Path.Combine(Directory.CreateTempSubdirectory("zenlatec").FullName,"release.zip");File.WriteAllBytes(path,zip);
        Updates.VerifyArchive(path,manifest);
        // The file holds 4 bytes, so a stated size of 5 fails.
        Assert.Throws<CryptographicException>(()=>Updates.VerifyArchive(path,manifest with{Size=5}));
        Assert.Throws<CryptographicException>(()=>Updates.VerifyArchive(path,manifest with{Sha256=new string('0',64)}));
    }

    [Fact]
    public void UpdaterInstallsOnlyAVerifiedRelease()
    {
        var release=Directory.CreateTempSubdirectory("zenlatec").FullName;File.WriteAllText(Path.Combine(release,"app.txt"),"1.1");File.WriteAllText(Path.Combine(release,"new.txt"),"new");
        var update=Directory.CreateTempSubdirectory("zenlatec").FullName;var zip=Path.Combine(update,"release.zip");ZipFile.CreateFromDirectory(release,zip);
        // The manifest is signed with release-private.pem from the test folder, and Update checks
        // it with the key that the one-argument Verify uses, so the two keys must match for the
        // final install to pass.
        File.WriteAllText(Path.Combine(update,"manifest.json"),Server.SignedManifest(File.ReadAllText(Path.Combine(AppContext.BaseDirectory,"release-private.pem")),Manifest(File.ReadAllBytes(zip))));
        var application=Directory.CreateTempSubdirectory("zenlatec").FullName;File.WriteAllText(Path.Combine(application,"app.txt"),"1.0");
        // Waiting for a short process gives the id of one that has ended, so Update does not block
        // on it; GetProcessById failing with ArgumentException is ignored there too.
        using var ended=Process.Start("dotnet","--version")!;ended.WaitForExit();

        // Flipping the last bit changes the archive's hash, so Update throws before anything is
        // extracted.
        var tampered=File.ReadAllBytes(zip);tampered[^1]^=1;File.WriteAllBytes(Path.Combine(update,"release.zip"),tampered);
        Assert.Throws<CryptographicException>(()=>Zenlatec.Updater.Program.Update(ended.Id,application,update));
        // The application folder still holds only the old app.txt.
        Assert.Equal(["app.txt"],Directory.GetFiles(application).Select(Path.GetFileName));Assert.Equal("1.0",File.ReadAllText(Path.Combine(application,"app.txt")));

        // Flipping the same bit back restores the signed archive.
        tampered[^1]^=1;File.WriteAllBytes(zip,tampered);
        Zenlatec.Updater.Program.Update(ended.Id,application,update);
        // Extraction overwrote app.txt and added new.txt.
        Assert.Equal("1.1",File.ReadAllText(Path.Combine(application,"app.txt")));Assert.Equal("new",File.ReadAllText(Path.Combine(application,"new.txt")));
    }
}
