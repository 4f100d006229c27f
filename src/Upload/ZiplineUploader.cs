/*
 * Sends one file as a multipart POST described by an UploaderConfig and returns the link read from
 * the JSON answer. UploadAsync wraps the caller's stream in ProgressContent, which copies it in
 * 81920-byte chunks and reports the fraction sent. The configured headers go on the request, or on
 * the form if the request refuses them. Everything is sent through one shared HttpClient.
 * Timeouts, unreachable hosts, non-success statuses (with detail from ReadError) and answers where
 * ReadUrl finds no string become UploadException.
 */
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;
using Caldevel.Resources;

namespace Caldevel.Upload;

/// <summary>
/// Uploads a file over a configured <see cref="UploaderConfig"/>:
/// multipart/form-data with the token in the headers, the answer a JSON
/// document holding the link -- which covers Zipline and converted ShareX
/// .sxcu files.
/// </summary>
public static class ZiplineUploader
{
    /// <summary>
    /// Shared by every upload, so its ten-minute timeout and user agent apply to each request.
    /// </summary>
    private static readonly HttpClient Client = CreateClient();

    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("caldevel", "1.0"));
        return client;
    }

    public static async Task<string> UploadAsync(
        UploaderConfig config,
        Stream data,
        string fileName,
        string contentType,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Only an absolute http or https RequestUrl passes, so a bad address fails here before any
        // request is built.
        if (!config.IsConfigured)
            throw new UploadException(Strings.Upload_NotConfigured);

        var content = new ProgressContent(data, progress);
        content.Headers.ContentType = new MediaTypeHeaderValue(contentType);

        using var form = new MultipartFormDataContent { { content, config.FileFormName, fileName } };
        using var request = new HttpRequestMessage(HttpMethod.Post, config.RequestUrl) { Content = form };

        foreach (var (name, value) in config.Headers)
        {
            // Whatever isn't a request header belongs on the content.
            if (!request.Headers.TryAddWithoutValidation(name, value))
                form.Headers.TryAddWithoutValidation(name, value);
        }

        HttpResponseMessage response;
        try
        {
            response = await Client.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            // The caller's token is unset here, so the cancellation came from the client's
            // Timeout. A cancellation the caller asked for is not caught and propagates unchanged.
            throw new UploadException(Strings.Upload_Timeout, ex);
        }
        catch (HttpRequestException ex)
        {
            throw new UploadException(string.Format(Strings.Upload_Unreachable, config.DisplayName, ex.Message), ex);
        }

        using (response)
        {
            // The body is read before the status check so that an error answer can supply its own
            // message.
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                var detail = ReadError(body) ?? response.ReasonPhrase ?? string.Empty;
                // A 401 gets an extra line pointing at the token, since the Authorization header
                // is what Validate insisted on.
                var hint = response.StatusCode == HttpStatusCode.Unauthorized ? "\n\n" + Strings.Upload_TokenInvalid : string.Empty;
                throw new UploadException(string.Format(Strings.Upload_Rejected, (int) response.StatusCode, detail) + hint);
            }

            return ReadUrl(body, config.UrlPath)
                ?? throw new UploadException(string.Format(Strings.Upload_NoLink, config.UrlPath));
        }
    }

    private static string? ReadError(string body)
    {
        // Zipline answers errors as { "error": ..., "message": ..., ... }.
        try
        {
            using var document = JsonDocument.Parse(body);
            // "error" is tried before "message", and the first string found wins.
            if (document.RootElement.ValueKind == JsonValueKind.Object)
                foreach (var key in new[] { "error", "message" })
                    if (document.RootElement.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String)
                        return value.GetString();
        }
        catch (JsonException)
        {
        }

        // Non-JSON or keyless answers fall back to the raw body only when it is 1 to 199
        // characters long. Otherwise null lets the caller use ReasonPhrase.
        return body.Length is > 0 and < 200 ? body.Trim() : null;
    }

    /// <summary>Follows a dot path like "files[0].url" through the document.</summary>
    internal static string? ReadUrl(string body, string path)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            var current = document.RootElement;

            // "files[0].url" yields the segments "files", "[0]" and "url". Dots match neither
            // alternative and are skipped. An empty path yields no segments, so the root itself
            // must be a string.
            foreach (Match segment in Regex.Matches(path, @"([^.\[\]]+)|\[(\d+)\]"))
            {
                if (segment.Groups[2].Success)
                {
                    var index = int.Parse(segment.Groups[2].Value);
                    // A step into the wrong kind of element or past the array's end returns null
                    // instead of throwing.
                    if (current.ValueKind != JsonValueKind.Array || index >= current.GetArrayLength())
                        return null;
                    current = current[index];
                }
                else if (current.ValueKind != JsonValueKind.Object || !current.TryGetProperty(segment.Groups[1].Value, out current))
                {
                    return null;
                }
            }

            // A number, object or null at the path also gives null, which the caller reports as a
            // missing link.
            return current.ValueKind == JsonValueKind.String ? current.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private sealed class ProgressContent : HttpContent
    {
        private readonly Stream _source;
        private readonly IProgress<double>? _progress;

        public ProgressContent(Stream source, IProgress<double>? progress)
        {
            _source = source;
            _progress = progress;
        }

        /// <summary>
        /// The overload without a token delegates with CancellationToken.None.
        /// </summary>
        protected override async Task SerializeToStreamAsync(Stream stream, System.Net.TransportContext? context)
            => await SerializeToStreamAsync(stream, context, CancellationToken.None).ConfigureAwait(false);

        protected override async Task SerializeToStreamAsync(Stream stream, System.Net.TransportContext? context, CancellationToken cancellationToken)
        {
            var buffer = new byte[81920];
            // Progress is reported only for seekable streams, whose length from the current
            // position gives the total.
            var total = _source.CanSeek ? _source.Length - _source.Position : -1L;
            long sent = 0;
            int read;

            while ((read = await _source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                await stream.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                sent += read;
                // This check skips non-seekable streams (-1) and empty ones (0), which would
                // otherwise divide by zero. For example, 200000 bytes report about 0.41, 0.82,
                // then 1.0.
                if (total > 0)
                    _progress?.Report((double) sent / total);
            }
        }

        protected override bool TryComputeLength(out long length)
        {
            length = _source.CanSeek ? _source.Length - _source.Position : -1L;
            // Returning false leaves the length unknown, and the multipart form around this part
            // then cannot compute its own length either.
            return _source.CanSeek;
        }
    }
}

/// <summary>
/// Its message is meant for display, while the inner exception keeps the original failure.
/// </summary>
public sealed class UploadException : Exception
{
    public UploadException(string message, Exception? inner = null) : base(message, inner)
    {
    }
}
