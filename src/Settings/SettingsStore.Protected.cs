using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Caldevel.Settings;

public static partial class SettingsStore
{
    /// <summary>
    /// Stores header values encrypted for the current Windows user, since they carry the uploader's
    /// token; names stay readable.
    /// </summary>
    public sealed class ProtectedHeadersConverter : JsonConverter<Dictionary<string, string>>
    {
        public override Dictionary<string, string> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (name, value) in JsonSerializer.Deserialize<Dictionary<string, string>>(ref reader, options) ?? [])
            {
                try
                {
                    headers[name] = Encoding.UTF8.GetString(
                        ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser));
                }
                catch (Exception e) when (e is CryptographicException or FormatException)
                {
                    // Written by another user or machine: the token is lost and must be entered again.
                }
            }
            return headers;
        }

        public override void Write(Utf8JsonWriter writer, Dictionary<string, string> value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();
            foreach (var (name, text) in value)
                writer.WriteString(name, Convert.ToBase64String(
                    ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.CurrentUser)));
            writer.WriteEndObject();
        }
    }
}
