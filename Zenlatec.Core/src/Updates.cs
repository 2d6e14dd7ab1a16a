/*
 * Checks and downloads signed application releases. Verify decodes a JSON envelope and checks its
 * RSA SHA-256 PKCS#1 signature against the embedded PEM key or a supplied test key, then rejects
 * manifests outside fixed limits. Download fetches the envelope over HTTPS without following
 * redirects and stops if the release is not newer than the running assembly. It then streams the
 * archive into the directory, capped at the signed size. VerifyArchive rechecks size and SHA-256
 * before the envelope is saved beside the archive.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace Zenlatec.Core;

public record ReleaseManifest(string Version,string Url,string Sha256,long Size,int SchemaVersion,string Notes);
public record SignedRelease(string Payload,string Signature);

public static class Updates
{
    public static string PublicKey()
    {
        var a=typeof(Updates).Assembly;
        // Single throws unless exactly one resource name ends with release-public.pem.
        using var s=a.GetManifestResourceStream(a.GetManifestResourceNames().Single(x=>x.EndsWith("release-public.pem")))!;
        using var r=new StreamReader(s);return r.ReadToEnd();
    }

    public static ReleaseManifest Verify(string envelope,string? testPublicKey=null)
    {
        var signed=Json.Read<SignedRelease>(envelope);
        var bytes=Convert.FromBase64String(signed.Payload);
        using var rsa=RSA.Create();rsa.ImportFromPem(testPublicKey??PublicKey());
        // The signature covers the decoded payload bytes, so the manifest is parsed only after
        // they verify.
        if(!rsa.VerifyData(bytes,Convert.FromBase64String(signed.Signature),HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1))
            throw new CryptographicException("Release signature is not from Zenlatec.");
        var m=Json.Read<ReleaseManifest>(Encoding.UTF8.GetString(bytes));
        // Size must be from 1 byte to 1 GiB (1073741824 bytes), and 64 characters is the length of
        // a hex-encoded SHA-256 digest.
        if(!System.Version.TryParse(m.Version,out _) || m.SchemaVersion!=1 || m.Size is <=0 or >1073741824 || m.Sha256.Length!=64 || new Uri(m.Url).Scheme!="https")
            throw new InvalidDataException("Unsupported release manifest.");
        return m;
    }

    public static async Task<string?> Download(string manifestUrl,string directory,CancellationToken cancellationToken=default)
    {
        if(new Uri(manifestUrl).Scheme!="https")throw new ArgumentException("Updates require HTTPS.");
        using var http=new HttpClient(new HttpClientHandler { AllowAutoRedirect=false }){Timeout=TimeSpan.FromMinutes(10)};
        var envelope=await http.GetStringAsync(manifestUrl,cancellationToken);var release=Verify(envelope);
        // Returns null when the release is not newer, e.g. release 2.1.0 against a running 2.1.0.
        if(System.Version.Parse(release.Version)<=typeof(Updates).Assembly.GetName().Version)return null;
        Directory.CreateDirectory(directory);var zip=Path.Combine(directory,"release.zip");
        using var response=await http.GetAsync(release.Url,HttpCompletionOption.ResponseHeadersRead,cancellationToken);response.EnsureSuccessStatusCode();
        await using(var input=await response.Content.ReadAsStreamAsync(cancellationToken))
        await using(var output=new FileStream(zip,FileMode.Create,FileAccess.Write))
        {
            var buffer=new byte[65536];long written=0;int n;
            while((n=await input.ReadAsync(buffer,cancellationToken))>0)
            {
                // Counting before writing stops an oversized stream as soon as it passes the
                // signed size.
                written+=n;if(written>release.Size)throw new InvalidDataException("Release exceeds signed size.");
                await output.WriteAsync(buffer.AsMemory(0,n),cancellationToken);
            }
        }
        VerifyArchive(zip,release);
        File.WriteAllText(Path.Combine(directory,"manifest.json"),envelope);return zip;
    }

    public static void VerifyArchive(string path,ReleaseManifest release)
    {
        using var file=File.OpenRead(path);
        // ToHexString yields uppercase, so the comparison ignores case.
        if(file.Length!=release.Size || !Convert.ToHexString(SHA256.HashData(file)).Equals(release.Sha256,StringComparison.OrdinalIgnoreCase))
            throw new CryptographicException("Update checksum or size is incorrect.");
    }
}
