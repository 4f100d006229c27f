/*
 * Runs the update check and installer download against a one-request loopback server. Each test
 * points the static UpdateChecker.ReleasesUrl or a release's installer URL at that server. It then
 * checks the parsed releases, the message for each failed answer, and the downloaded file.
 */
using System.Net;
using Caldevel.Resources;
using Caldevel.Update;

namespace Caldevel.Tests;

public class UpdateTests
{
    /// <summary>A one-request server; <paramref name="answer"/> writes the response.</summary>
    private static string Serve(Action<HttpListenerResponse> answer) =>
        LoopbackServer.ServeOnce(context => { answer(context.Response); return Task.FromResult(true); }).Url;

    /// <summary>
    /// The status is set before any body bytes are written, because headers go out with the first
    /// write. Close ends the response so the client sees the whole body.
    /// </summary>
    private static void Write(HttpListenerResponse response, int status, string body)
    {
        response.StatusCode = status;
        var bytes = System.Text.Encoding.UTF8.GetBytes(body);
        response.OutputStream.Write(bytes);
        response.Close();
    }

    [Fact]
    public async Task ReadsReleasesNewestFirst()
    {
        // The list is out of order and includes a tag with no version. The assertions expect that
        // entry dropped and the rest sorted by version, with 1.10 above 1.9 (numeric, not text
        // order). They also expect the two-part tag read as 1.2.0, and a null date and body
        // accepted.
        UpdateChecker.ReleasesUrl = Serve(r => Write(r, 200, """
            [
              { "tag_name": "v1.9.0", "published_at": "2025-03-01T10:00:00Z", "body": "Fixes", "assets": [] },
              { "tag_name": "nightly", "assets": [] },
              { "tag_name": "v1.10.0", "published_at": "2025-04-01T10:00:00Z", "body": "## New\n- OCR",
                "assets": [
                  { "name": "caldevel-1.10.0.zip", "browser_download_url": "https://example.com/caldevel-1.10.0.zip" },
                  { "name": "Caldevel-Setup-1.10.0.exe", "browser_download_url": "https://example.com/Caldevel-Setup-1.10.0.exe" }
                ] },
              { "tag_name": "1.2", "published_at": null, "body": null, "assets": [] }
            ]
            """));

        var releases = await UpdateChecker.GetReleasesAsync(CancellationToken.None);

        Assert.Equal(["v1.10.0", "v1.9.0", "1.2"], releases.Select(r => r.Tag));
        Assert.Equal(new Version(1, 10, 0), releases[0].Version);
        Assert.Equal(new Version(1, 2, 0), releases[2].Version);
        // Of the two assets, only the .exe is taken as the installer; the archive is not.
        Assert.Equal("https://example.com/Caldevel-Setup-1.10.0.exe", releases[0].InstallerUrl);
        Assert.Equal("## New\n- OCR", releases[0].Body);
        Assert.Equal(new DateTimeOffset(2025, 4, 1, 10, 0, 0, TimeSpan.Zero), releases[0].Date);
        Assert.Null(releases[1].InstallerUrl);
        Assert.Null(releases[2].Date);
    }

    /// <summary>
    /// Each row gives the status, an optional X-RateLimit-Remaining value, the body, and the
    /// resource name of the expected message. A 403 with zero remaining means rate limit, while a
    /// 200 with an HTML body counts as a bad response.
    /// </summary>
    [Theory]
    [InlineData(403, "0", "{}", nameof(Strings.Update_RateLimit))]
    [InlineData(404, null, "{}", nameof(Strings.Update_NotFound))]
    [InlineData(500, null, "{}", nameof(Strings.Update_HttpError))]
    [InlineData(200, null, "<html>busy</html>", nameof(Strings.Update_BadResponse))]
    public async Task ErrorAnswersBecomeUpdateException(int status, string? remaining, string body, string message)
    {
        UpdateChecker.ReleasesUrl = Serve(r =>
        {
            if (remaining is not null)
                r.Headers["X-RateLimit-Remaining"] = remaining;
            Write(r, status, body);
        });

        var error = await Assert.ThrowsAsync<UpdateException>(() => UpdateChecker.GetReleasesAsync(CancellationToken.None));

        // The expected text is the resource formatted with the status code, so a resource may
        // place it with {0}.
        Assert.Equal(string.Format(Strings.ResourceManager.GetString(message)!, status), error.Message);
    }

    private sealed class ProgressLog : IProgress<double>
    {
        public readonly List<double> Values = [];
        public void Report(double value) => Values.Add(value);
    }

    [Fact]
    public async Task DownloadsInstallerWithProgress()
    {
        // 300,000 random bytes, so the byte-for-byte comparison catches any lost or changed data.
        var setup = new byte[300_000];
        Random.Shared.NextBytes(setup);
        var url = Serve(r =>
        {
            // The length is announced up front; the test expects the last progress report to be
            // exactly 100.
            r.ContentLength64 = setup.Length;
            r.OutputStream.Write(setup);
            r.Close();
        }) + "Caldevel-Setup-1.10.0.exe";
        var progress = new ProgressLog();

        var path = await UpdateInstaller.DownloadAsync(Release(url), progress, CancellationToken.None);

        try
        {
            Assert.Equal("Caldevel-Setup-1.10.0.exe", Path.GetFileName(path));
            Assert.Equal(setup, File.ReadAllBytes(path));
            Assert.Equal(100, progress.Values[^1]);
        }
        finally
        {
            // Deleting in finally removes the download even when an assertion fails.
            File.Delete(path);
        }
    }

    [Fact]
    public async Task RefusesShortDownload()
    {
        var url = Serve(r =>
        {
            // The server promises 1000 bytes, sends 500 and then aborts the connection, so the
            // body ends early.
            r.ContentLength64 = 1000;
            r.OutputStream.Write(new byte[500]);
            r.OutputStream.Flush();
            r.Abort();
        }) + "Caldevel-Setup-short.exe";

        var error = await Assert.ThrowsAsync<UpdateException>(
            () => UpdateInstaller.DownloadAsync(Release(url), new ProgressLog(), CancellationToken.None));

        Assert.Equal(Strings.Update_DownloadIncomplete, error.Message);
        // The partial file must not be left in the temp update folder.
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "caldevel-update", "Caldevel-Setup-short.exe")));
    }

    /// <summary>
    /// Minimal release holding only what the download needs: version, tag and installer URL.
    /// </summary>
    private static ReleaseInfo Release(string installerUrl)
        => new() { Version = new Version(1, 10, 0), Tag = "v1.10.0", InstallerUrl = installerUrl };
}
