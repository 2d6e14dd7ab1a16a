using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using Zenlatec.Core;

namespace Zenlatec.Desktop;

/// <summary>
/// The connection settings, kept as JSON in settings.json in the data folder. The device secret is
/// stored only as protected by Windows DPAPI for the current user.
/// </summary>
public sealed class Settings
{
    public string ServerUrl{get;set;}="";
    public string ManifestUrl{get;set;}="";
    public bool AutoInstallUpdates{get;set;}
    public string ProtectedToken{get;set;}="";
    [JsonIgnore]
    public string Token=>ProtectedToken.Length==0?"":Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(ProtectedToken),null,DataProtectionScope.CurrentUser));

    public void SetToken(string secret)=>ProtectedToken=Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(secret),null,DataProtectionScope.CurrentUser));
    public static Settings Load(string path)=>File.Exists(path)?Json.Read<Settings>(File.ReadAllText(path)):new();
    public void Save(string path)=>File.WriteAllText(path,Json.Write(this));
}
