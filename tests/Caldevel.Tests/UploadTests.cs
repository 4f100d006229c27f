/*
 * Tests turning an uploader JSON file and a curl shell script into an UploaderConfig, and refusing
 * a config without a token. It also tests uploading to a loopback server that records the
 * Authorization header and body it receives. Each test instance gets its own temp folder, which
 * Dispose deletes with its contents.
 */
using System.Text;
using Caldevel.Resources;
using Caldevel.Upload;

namespace Caldevel.Tests;

public class UploadTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so every test writes into a fresh folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("caldevel-upload").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    private string Write(string name, string content)
    {
        var path = Path.Combine(_folder, name);
        File.WriteAllText(path, content);
        return path;
    }

    [Fact]
    public void ImportsShareXUploader()
    {
        // The JSON has a trailing comma, which the importer must accept. The URL template is
        // reduced to its bare path.
        var config = UploaderImporter.FromFile(Write("zipline.sxcu", """
            {
              "Version": "15.0.0",
              "Name": "Zipline",
              "DestinationType": "ImageUploader, FileUploader",
              "RequestMethod": "POST",
              "RequestURL": "https://share.example.com/api/upload",
              "Headers": { "Authorization": "secret-token" },
              "Body": "MultipartFormData",
              "FileFormName": "file",
              "URL": "{json:files[0].url}",
            }
            """));

        Assert.Equal("https://share.example.com/api/upload", config.RequestUrl);
        // The lowercase key finds the header written as "Authorization", so imported headers are
        // looked up case-insensitively.
        Assert.Equal("secret-token", config.Headers["authorization"]);
        Assert.Equal("file", config.FileFormName);
        Assert.Equal("files[0].url", config.UrlPath);
    }

    [Fact]
    public void ImportsZiplineCurlScript()
    {
        // The script builds the upload URL from a shell variable, which must be expanded. The
        // token comes from the -H header, the form name from -F file=@$1, and the link path from
        // the jq expression.
        var config = UploaderImporter.FromFile(Write("upload.sh", """
            #!/bin/bash
            DOMAIN="share.example.com"
            ZIPLINE_URL="https://$DOMAIN/api/upload"
            curl -H "authorization: secret-token" $ZIPLINE_URL \
                 -F file=@$1 -H "Content-Type: multipart/form-data" | jq -r .files[0].url | tr -d '\n' | xsel -ib
            """));

        Assert.Equal("https://share.example.com/api/upload", config.RequestUrl);
        Assert.Equal("secret-token", config.Headers["Authorization"]);
        Assert.Equal("file", config.FileFormName);
        Assert.Equal("files[0].url", config.UrlPath);
    }

    [Fact]
    public void RefusesUploaderWithoutToken()
    {
        // A file with no Authorization header must be refused with the localized no-token message;
        // the next check ensures that message is not blank.
        var error = Assert.Throws<InvalidDataException>(() => UploaderImporter.FromFile(Write("open.sxcu",
            """{ "RequestURL": "https://share.example.com/api/upload", "Body": "MultipartFormData" }""")));

        Assert.Equal(Strings.Upload_NoToken, error.Message);
        Assert.False(string.IsNullOrEmpty(error.Message));
    }

    /// <summary>A one-request server that answers with the given status and body.</summary>
    private static (string Url, Task<(string Authorization, string Body)> Request) Serve(int status, string answer)
    {
        var (url, request) = LoopbackServer.ServeOnce(async context =>
        {
            // Latin1 maps each byte to one character, so a binary multipart body reads without
            // decoding errors and its ASCII parts stay searchable.
            using var reader = new StreamReader(context.Request.InputStream, Encoding.Latin1);
            var received = (context.Request.Headers["Authorization"] ?? string.Empty, await reader.ReadToEndAsync());
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(answer));
            context.Response.Close();
            return received;
        });
        // The upload goes to a path below the listener's prefix, which the listener still matches.
        return (url + "api/upload", request);
    }

    /// <summary>
    /// Only the URL and the token are set, with case-insensitive header keys. The body check later
    /// expects the form name "file" even though it is not set here.
    /// </summary>
    private static UploaderConfig ConfigFor(string url) => new()
    {
        RequestUrl = url,
        Headers = new(StringComparer.OrdinalIgnoreCase) { ["Authorization"] = "secret-token" },
    };

    [Fact]
    public async Task UploadsFileAndReturnsLink()
    {
        var (url, request) = Serve(200, """{ "files": [ { "url": "https://share.example.com/u/abc.png" } ] }""");
        using var data = new MemoryStream(Encoding.ASCII.GetBytes("PNGDATA"));

        var link = await ZiplineUploader.UploadAsync(ConfigFor(url), data, "snip.png", "image/png");

        var (authorization, body) = await request;
        Assert.Equal("https://share.example.com/u/abc.png", link);
        Assert.Equal("secret-token", authorization);
        // The multipart part is expected to carry the name and file name unquoted, in this exact
        // order.
        Assert.Contains("name=file; filename=snip.png", body);
        Assert.Contains("PNGDATA", body);
    }

    [Fact]
    public async Task ServerErrorBecomesUploadException()
    {
        var (url, request) = Serve(401, """{ "error": "invalid token" }""");
        using var data = new MemoryStream([1, 2, 3]);

        var error = await Assert.ThrowsAsync<UploadException>(
            () => ZiplineUploader.UploadAsync(ConfigFor(url), data, "snip.png", "image/png"));

        // Awaiting the handler makes sure the server has finished before the test ends.
        await request;
        // The message must begin with the rejection text, built from the status and the server's
        // error field. It must end with the invalid-token hint that belongs to a 401.
        Assert.StartsWith(string.Format(Strings.Upload_Rejected, 401, "invalid token"), error.Message);
        Assert.EndsWith(Strings.Upload_TokenInvalid, error.Message);
    }
}
