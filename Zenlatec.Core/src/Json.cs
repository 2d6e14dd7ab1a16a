using System.Text.Json;

namespace Zenlatec.Core;

/// <summary>
/// System.Text.Json with its default options, for stored records, the sync protocol and release
/// manifests.
/// </summary>
public static class Json
{
    public static T Read<T>(string json)=>JsonSerializer.Deserialize<T>(json)??throw new InvalidDataException("Empty JSON value.");
    public static string Write(object value)=>JsonSerializer.Serialize(value,value.GetType());
}
