/*
 * Deserialization target for a version lookup: the JSON version string, plus the url field, which
 * maps to DownloadUrl.
 */
using System.Text.Json.Serialization;

namespace UnicViewInstaller;

public sealed class VersionResponse
{
    [JsonPropertyName("version")]
    public string? Version { get; set; }
    
    [JsonPropertyName("url")]
    public string? DownloadUrl { get; set; }
}
