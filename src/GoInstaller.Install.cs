namespace HerdHelper;

// The background run that a POST starts, joining the steps in GoInstaller.cs.
internal sealed partial class GoInstaller
{
    /// <summary>
    /// The page that lists the releases and serves the installers. GO_DOWNLOAD_URL points it
    /// elsewhere, such as at the stand-in in stubs/ on a machine that cannot reach go.dev.
    /// </summary>
    private static readonly string DownloadPage = Environment.GetEnvironmentVariable("GO_DOWNLOAD_URL") ?? "https://go.dev/dl/";

    /// <summary>
    /// Nothing awaits this task, so every way it ends is reported through the status fields.
    /// </summary>
    private async Task InstallAsync()
    {
        using var timeout = new CancellationTokenSource(InstallTimeout);
        CancellationToken token = timeout.Token;
        string? folder = null;
        try
        {
            var (version, file, sha256) = await LatestReleaseAsync(token);
            // The snapshot shows the version from here on.
            Update("Downloading Go " + version, version);
            folder = CreatePrivateFolder();
            string installer = Path.Combine(folder, file);
            await DownloadAsync(DownloadPage + file, installer, token);

            Update("Checking the download");
            if (!string.Equals(await Sha256Async(installer, token), sha256, StringComparison.OrdinalIgnoreCase))
            {
                Fail("The download does not match the SHA-256 that go.dev lists for " + file + ".");
                return;
            }
            if (await GoogleSignatureProblemAsync(installer, token) is string problem)
            {
                Fail("The installer is not signed by Google. " + problem);
                return;
            }

            Update("Installing Go " + version);
            string log = Path.Combine(folder, "install.log");
            int code = await RunAsync(Path.Combine(Environment.SystemDirectory, "msiexec.exe"),
                $"/i \"{installer}\" /qn /norestart /l*v \"{log}\"", token: token);
            lock (_lock)
            {
                _exitCode = code;
            }
            if (code != 0)
            {
                Fail($"msiexec ended with code {code}.", LogTail(log));
                return;
            }

            lock (_lock)
            {
                _state = "idle";
                _phase = null;
                _message = "Go " + version + " is installed.";
            }
        }
        // Only our own token means the run took too long; HttpClient's own timeout is another error.
        catch (OperationCanceledException) when (timeout.IsCancellationRequested)
        {
            Fail($"The install did not finish within {InstallTimeout.TotalMinutes} minutes.");
        }
        catch (Exception e)
        {
            Fail(e.Message);
        }
        finally
        {
            // The downloaded installer and its log are not kept, whatever happened.
            if (folder is not null) Directory.Delete(folder, recursive: true);
        }
    }
}
