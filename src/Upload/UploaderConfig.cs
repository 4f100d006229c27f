using System.Text.Json.Serialization;
using Caldevel.Settings;

namespace Caldevel.Upload;

/// <summary>
/// A multipart/form-data uploader in the style of ShareX's custom uploaders
/// (.sxcu) and Zipline: one request carrying the file, answered with a
/// JSON document holding the link.
/// </summary>
public sealed class UploaderConfig
{
    public string Name { get; set; } = string.Empty;
    public string RequestUrl { get; set; } = string.Empty;

    /// <summary>
    /// Headers are stored through the protected converter because they carry the authorization
    /// token.
    /// </summary>
    [JsonConverter(typeof(SettingsStore.ProtectedHeadersConverter))]
    public Dictionary<string, string> Headers { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public string FileFormName { get; set; } = "file";

    /// <summary>
    /// Dot path into the response document, e.g. "files[0].url".
    /// </summary>
    public string UrlPath { get; set; } = "files[0].url";

    /// <summary>
    /// Only absolute http or https URLs count; a relative or empty RequestUrl leaves the uploader
    /// unconfigured.
    /// </summary>
    [JsonIgnore]
    public bool IsConfigured =>
        Uri.TryCreate(RequestUrl, UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);

    /// <summary>
    /// Falls back to the raw RequestUrl, which may be empty, when it isn't an absolute URI.
    /// </summary>
    [JsonIgnore]
    public string DisplayName =>
        Uri.TryCreate(RequestUrl, UriKind.Absolute, out var uri) ? uri.Authority : RequestUrl;
}
