using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using Caldevel.Resources;

namespace Caldevel.Update;

/// <summary>Downloads a release's setup file and starts it.</summary>
public static class UpdateInstaller
{
    private static readonly HttpClient Client = CreateClient();

    private static HttpClient CreateClient()
    {
        // The timeout covers the wait for the answer's headers; the body is then read as a stream.
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("caldevel", UpdateChecker.CurrentVersion.ToString()));
        return client;
    }

    /// <summary>Downloads the installer into the temporary folder, reporting progress from 0 to 100; returns its path.</summary>
    public static async Task<string> DownloadAsync(ReleaseInfo release, IProgress<double> progress, CancellationToken cancellationToken)
    {
        if (release.InstallerUrl is not { } url)
            throw new UpdateException(Strings.Update_NoInstaller);

        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "caldevel-update")).FullName;
        var name = Path.GetFileName(new Uri(url).LocalPath);
        var path = Path.Combine(folder, string.IsNullOrEmpty(name) ? "caldevel-setup.exe" : name);
        try
        {
            await DownloadToFileAsync(url, path, progress, cancellationToken).ConfigureAwait(false);
            return path;
        }
        catch
        {
            // No partial setup file is left behind, whatever stopped the download.
            try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            throw;
        }
    }

    private static async Task DownloadToFileAsync(string url, string path, IProgress<double> progress, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new UpdateException(string.Format(Strings.Update_DownloadHttpError, (int)response.StatusCode));

            var total = response.Content.Headers.ContentLength;
            long received = 0;
            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
            await using (var target = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    received += read;
                    if (total > 0)
                        progress.Report(100.0 * received / total.Value);
                }
            }

            // A setup file cut short would not start, or start damaged.
            if (total is { } expected && received != expected)
                throw new UpdateException(Strings.Update_DownloadIncomplete);
            progress.Report(100);
        }
        catch (HttpIOException ex) when (ex.HttpRequestError == HttpRequestError.ResponseEnded)
        {
            // The server closed the connection before the announced length arrived.
            throw new UpdateException(Strings.Update_DownloadIncomplete, ex);
        }
        catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            throw new UpdateException(string.Format(Strings.Update_DownloadFailed, Strings.Update_Timeout), ex);
        }
        catch (HttpRequestException ex)
        {
            throw new UpdateException(string.Format(Strings.Update_DownloadFailed, ex.Message), ex);
        }
    }

    /// <summary>Starts the setup file; the shell asks for elevation when the setup needs it.</summary>
    public static void Start(string installerPath)
    {
        Process.Start(new ProcessStartInfo(installerPath) { UseShellExecute = true });
    }
}
