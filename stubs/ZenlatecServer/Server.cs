// Stand-in for the Zenlatec server, which can't be had here. It holds the synchronized records in
// memory and serves the sync protocol at /changes to callers with the device secret it was started
// with, over HTTPS (a self-signed certificate for localhost and 127.0.0.1) or plain HTTP, as its
// --urls say. Started with --release and --release-version, it is also a release feed: a manifest
// signed with the stand-in release key at /release/manifest.json and the zip at /release/release.zip.
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Zenlatec.Core;

namespace Zenlatec.Stubs;

public static class Server
{
    private const int PageSize=100;

    public static Task Main(string[] args)=>Create(args).RunAsync();

    public static WebApplication Create(string[] args)
    {
        var builder=WebApplication.CreateBuilder(args);
        var secret=builder.Configuration["secret"]??throw new ArgumentException("Start with --secret <device secret>.");
        var certificate=builder.Configuration["certificate"]??"zenlatec-stub";
        builder.WebHost.ConfigureKestrel(k=>k.ConfigureHttpsDefaults(h=>h.ServerCertificate=Certificate(certificate)));
        var app=builder.Build();
        var records=new Dictionary<string,RemoteRecord>();var log=new List<RemoteRecord>();var replies=new Dictionary<string,PushReply>();var gate=new object();
        app.Use(async(context,next)=>{
            if(context.Request.Path.StartsWithSegments("/changes")&&(context.Request.Headers.Authorization!=$"Bearer {secret}"||string.IsNullOrEmpty(context.Request.Headers["X-Device-Id"]))){context.Response.StatusCode=401;return;}
            await next();
        });
        app.MapPost("/changes",async(HttpRequest request)=>{
            var change=Json.Read<Change>(await new StreamReader(request.Body).ReadToEndAsync());
            lock(gate)
            {
                // A repeated event gets its first reply again, so a retried push is applied once.
                if(!replies.TryGetValue(change.EventId,out var reply))
                {
                    records.TryGetValue(change.RecordId,out var current);
                    if(change.Data.TryGetValue("studentId",out var student)&&!(records.TryGetValue(student,out var named)&&named.Module=="students"))reply=new("rejected",0,$"Student record {student} is not synchronized yet.",null);
                    else if(current!=null&&change.BaseVersion!=current.Version)reply=new("conflict",current.Version,null,current);
                    else
                    {
                        var record=new RemoteRecord(change.RecordId,change.Module,change.Data,change.Deleted,(current?.Version??0)+1);
                        records[record.Id]=record;log.Add(record);reply=new("accepted",record.Version,null,null);
                    }
                    replies[change.EventId]=reply;
                }
                return Results.Content(Json.Write(reply),"application/json");
            }
        });
        app.MapGet("/changes",(long after)=>{
            lock(gate){var page=log.Skip((int)after).Take(PageSize).ToArray();return Results.Content(Json.Write(new PullReply(page,after+page.Length)),"application/json");}
        });
        if(builder.Configuration["release"] is {} release)
        {
            // A folder is zipped once at start; the hash and size come from the bytes served.
            var version=builder.Configuration["release-version"]??throw new ArgumentException("Give --release-version with --release.");
            byte[] zip;if(Directory.Exists(release)){using var memory=new MemoryStream();ZipFile.CreateFromDirectory(release,memory);zip=memory.ToArray();}else zip=File.ReadAllBytes(release);
            var key=File.ReadAllText(Path.Combine(AppContext.BaseDirectory,"release-private.pem"));
            app.MapGet("/release/manifest.json",(HttpRequest request)=>Results.Content(SignedManifest(key,new(version,$"https://{request.Host}/release/release.zip",Convert.ToHexString(SHA256.HashData(zip)),zip.Length,1,builder.Configuration["release-notes"]??$"Release {version}")),"application/json"));
            app.MapGet("/release/release.zip",()=>Results.Bytes(zip,"application/zip"));
        }
        return app;
    }

    /// <summary>
    /// The envelope that Updates.Verify reads: the manifest's JSON and its RSA-SHA256 PKCS#1
    /// signature, both base64.
    /// </summary>
    public static string SignedManifest(string privateKeyPem,ReleaseManifest manifest)
    {
        var payload=Encoding.UTF8.GetBytes(Json.Write(manifest));using var rsa=RSA.Create();rsa.ImportFromPem(privateKeyPem);
        return Json.Write(new SignedRelease(Convert.ToBase64String(payload),Convert.ToBase64String(rsa.SignData(payload,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1))));
    }

    /// <summary>
    /// Loads name.pem and name.key, or makes them: a self-signed certificate for localhost and
    /// 127.0.0.1 that a client trusts through SSL_CERT_FILE=name.pem.
    /// </summary>
    private static X509Certificate2 Certificate(string name)
    {
        if(!File.Exists(name+".pem"))
        {
            using var key=RSA.Create(2048);var request=new CertificateRequest("CN=localhost",key,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1);
            var names=new SubjectAlternativeNameBuilder();names.AddDnsName("localhost");names.AddIpAddress(IPAddress.Loopback);request.CertificateExtensions.Add(names.Build());
            using var created=request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1),DateTimeOffset.UtcNow.AddYears(2));
            File.WriteAllText(name+".key",key.ExportPkcs8PrivateKeyPem());File.WriteAllText(name+".pem",created.ExportCertificatePem());
        }
        // Exported and loaded again, so that Windows' TLS can use the key.
        using var pem=X509Certificate2.CreateFromPemFile(name+".pem",name+".key");
        return X509CertificateLoader.LoadPkcs12(pem.Export(X509ContentType.Pfx),null);
    }
}
