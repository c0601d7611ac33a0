/*
 * Serves the state of a Go install as JSON to local HTTP requests and lets a POST start one
 * install run at a time. GET returns the current snapshot, and a POST carrying the helper header
 * starts a background run unless one is already running. The private helpers each do one step of
 * an install: finding the release on go.dev, making an access-restricted temp folder, downloading,
 * hashing, checking the Authenticode signature through PowerShell, running processes and trimming
 * an installer log. All status fields are shared between the request thread and the background
 * run, so every read and write of them goes through _lock.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace HerdHelper;

// Installs Go from the page listing it. go.dev publishes the official Windows
// installers and the hashes they are checked against.
internal sealed partial class GoInstaller
{
    /// <summary>
    /// One static client serves both the release lookup and the download.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private static readonly TimeSpan InstallTimeout = TimeSpan.FromMinutes(15);
    /// <summary>
    /// A name must be "go", a digit, then only lowercase letters, digits and dots, then the Windows
    /// suffix, as in go1.22.3.windows-amd64.msi. This shuts out slashes, spaces and quotes from the
    /// file name.
    /// </summary>
    private static readonly Regex InstallerName = new("^go[0-9][0-9a-z.]*\\.windows-(amd64|arm64)\\.msi$");

    /// <summary>
    /// Guards every status field below, so a GET never reads a snapshot that is only half updated.
    /// </summary>
    private readonly object _lock = new();
    private readonly ILogger _logger;
    /// <summary>
    /// The values this code sets are "idle", "running" and "failed". Only "running" blocks a new
    /// POST.
    /// </summary>
    private string _state = "idle";
    private string? _phase;
    private string? _version;
    private string? _message;
    private string? _output;
    /// <summary>
    /// Written to the JSON only when it has a value.
    /// </summary>
    private int? _exitCode;

    public GoInstaller(ILogger logger) => _logger = logger;

    /// <summary>
    /// Answers GET with 200. Any method other than GET or POST gets 405. A POST without
    /// X-Herd-Helper: 1 gets 403, and any other POST tries to start a run.
    /// </summary>
    public async Task HandleAsync(HttpListenerRequest request, HttpListenerResponse response)
    {
        if (request.HttpMethod == "GET")
        {
            await WriteAsync(response, 200);
        }
        else if (request.HttpMethod != "POST")
        {
            response.StatusCode = 405;
            response.Close();
        }
        else if (request.Headers["X-Herd-Helper"] != "1")
        {
            response.StatusCode = 403;
            response.Close();
        }
        else
        {
            bool started;
            // The check and the set happen under one lock, so two POSTs arriving together cannot
            // both start a run. The loser gets 409 with the running snapshot.
            lock (_lock)
            {
                started = _state != "running";
                if (started)
                {
                    _state = "running";
                    _phase = "Looking up the latest version";
                    // Clears the previous run's results before the lock is released, so the first
                    // snapshot of a new run shows none of the old failure.
                    _version = _message = _output = null;
                    _exitCode = null;
                }
            }

            if (started)
            {
                // Runs in the background without being awaited. The caller gets 202 at once and
                // polls with GET.
                _ = Task.Run(InstallAsync);
            }
            await WriteAsync(response, started ? 202 : 409);
        }
    }

    // The dl endpoint on go.dev with mode=json lists the current releases;
    // the newest stable entry with a Windows msi containing this machine's
    // architecture is the one to install.
    private static async Task<(string Version, string File, string Sha256)> LatestReleaseAsync(CancellationToken token)
    {
        // Any other architecture, such as x86, fails here before any network call.
        string arch = RuntimeInformation.OSArchitecture switch
        {
            Architecture.X64 => "amd64",
            Architecture.Arm64 => "arm64",
            _ => throw new InvalidOperationException($"Go has no installer for {RuntimeInformation.OSArchitecture} Windows.")
        };

        using JsonDocument document = JsonDocument.Parse(await Http.GetStringAsync(DownloadPage + "?mode=json", token));
        // Returns the first match in the order go.dev lists, so "newest" depends on that order.
        foreach (JsonElement release in document.RootElement.EnumerateArray())
        {
            if (release.TryGetProperty("stable", out JsonElement stable) &&
                stable.ValueKind == JsonValueKind.True &&
                release.TryGetProperty("files", out JsonElement files) &&
                files.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement file in files.EnumerateArray())
                {
                    // Skips archives, source files and other platforms.
                    if (Text(file, "os") != "windows" || Text(file, "arch") != arch || Text(file, "kind") != "installer") continue;

                    string name = Text(file, "filename") ?? "";
                    string sha256 = Text(file, "sha256") ?? "";
                    string version = Text(release, "version") ?? "";
                    // A matching entry with an odd name, a hash that is not exactly 64 hex digits,
                    // or a version without "go" stops the lookup with an error instead of being
                    // skipped.
                    if (!InstallerName.IsMatch(name) || !Regex.IsMatch(sha256, "^[0-9a-fA-F]{64}$") || !version.StartsWith("go"))
                    {
                        throw new InvalidOperationException("go.dev lists an installer Herd does not expect: " + name);
                    }
                    // Strips the "go" prefix, so "go1.22.3" becomes "1.22.3".
                    return (version[2..], name, sha256);
                }
            }
        }
        // Also reached when the list is empty.
        throw new InvalidOperationException("go.dev lists no stable release with an installer for " + arch + " Windows.");
    }

    /// <summary>
    /// Gives null both for a missing property and for one that is not a string, such as a number.
    /// </summary>
    private static string? Text(JsonElement element, string name)
        => element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    // A temp folder that only SYSTEM and the administrators can reach.
    private static string CreatePrivateFolder()
    {
        var security = new DirectorySecurity();
        // Turns on protection and drops inherited rules, so only the two rules added below apply.
        // The inheritance flags pass those rules on to files created inside.
        security.SetAccessRuleProtection(true, preserveInheritance: false);
        foreach (WellKnownSidType sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
        {
            security.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(sid, null), FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
        }
        // The "N" format gives 32 hex digits with no dashes, making each folder name unique.
        var dir = new DirectoryInfo(Path.Combine(Path.GetTempPath(), "HerdGo-" + Guid.NewGuid().ToString("N")));
        // The access rules are applied as the folder is created, not afterwards.
        dir.Create(security);
        return dir.FullName;
    }

    private static async Task DownloadAsync(string url, string path, CancellationToken token)
    {
        using HttpResponseMessage response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token);
        // Only exactly 200 is accepted. Any other status, including other 2xx codes, fails.
        if (response.StatusCode != HttpStatusCode.OK)
        {
            throw new InvalidOperationException($"go.dev answered with status {(int)response.StatusCode}.");
        }

        // CreateNew throws if the file already exists, so an existing file is never overwritten or
        // appended to.
        await using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write);
        await response.Content.CopyToAsync(file, token);
    }

    // Reads the whole installer rather than the first few KB: the whole file
    // is what has to match the hash go.dev published for it.
    private static async Task<string> Sha256Async(string path, CancellationToken token)
    {
        await using var file = File.OpenRead(path);
        byte[] hash = await SHA256.HashDataAsync(file, token);
        // Gives uppercase hex, while the lookup accepts a listed hash in either case.
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// Get-AuthenticodeSignature's own opinion of the installer, or null when it
    /// is one Google itself signed.
    /// </summary>
    private async Task<string?> GoogleSignatureProblemAsync(string path, CancellationToken token)
    {
        // Doubling single quotes keeps the path inside a PowerShell literal string. The script
        // prints the status and then the signer subject, each on its own line.
        var script = "$s = Get-AuthenticodeSignature -LiteralPath '" + path.Replace("'", "''") + "'; [string]$s.Status; [string]$s.SignerCertificate.Subject";
        var output = new StringBuilder();
        // Escapes double quotes with a backslash so the whole script stays one -Command argument.
        int code = await RunAsync(Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"),
            "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"" + script.Replace("\"", "\\\"") + "\"", output, token: token);

        var lines = output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        string? status = lines.ElementAtOrDefault(0);
        string subject = lines.ElementAtOrDefault(1) ?? "";
        // O=Google LLC must be a whole comma-separated part of the subject. "…, O=Google LLC,
        // C=US" passes, but "O=Google LLC Ltd" does not. Anything else returns a message such as
        // "Signature: NotSigned".
        return code == 0 && status == "Valid" && Regex.IsMatch(subject, @"(^|,\s*)O=Google LLC(,|$)")
            ? null
            : ("Signature: " + (status ?? "unknown") + " " + subject).Trim();
    }

    /// <summary>
    /// Output is read to the end before waiting for exit, so a full pipe cannot stall the child
    /// process.
    /// </summary>
    private static async Task<int> RunAsync(string file, string arguments, StringBuilder? output = null, CancellationToken token = default)
    {
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo(file, arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = output is not null }
        };

        process.Start();
        try
        {
            if (output is not null)
            {
                output.Append(await process.StandardOutput.ReadToEndAsync(token));
            }
            await process.WaitForExitAsync(token);
        }
        catch (OperationCanceledException)
        {
            // Cancellation kills the child and its whole process tree, then rethrows.
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { } // already gone
            throw;
        }
        return process.ExitCode;
    }

    // What the installer wrote about itself, trimmed to its last 40 non-empty
    // lines rather than the whole verbose transcript.
    private static string? LogTail(string path)
    {
        try
        {
            // Whitespace-only lines are dropped before the tail is taken. From 100 lines it skips
            // 60 and keeps 40.
            var lines = File.ReadAllLines(path).Where(line => line.Trim() != "").ToArray();
            return string.Join("\n", lines.Skip(Math.Max(0, lines.Length - 40)));
        }
        catch (Exception) { return ""; }
    }

    /// <summary>
    /// A null argument leaves its field unchanged, so a caller can set just the phase or just the
    /// version.
    /// </summary>
    private void Update(string? phase = null, string? version = null)
    {
        lock (_lock)
        {
            _phase = phase ?? _phase;
            _version = version ?? _version;
        }
    }

    /// <summary>
    /// Leaves _exitCode as it is, so a failure after a run still reports that run's code.
    /// </summary>
    private void Fail(string message, string? output = null)
    {
        _logger.LogError("Go install failed: {Message} {Output}", message, output);
        lock (_lock)
        {
            _state = "failed";
            _phase = null;
            _message = message;
            _output = output;
        }
    }

    /// <summary>
    /// Builds the JSON in memory while holding the lock and does the network write after releasing
    /// it. Null fields are written as JSON null.
    /// </summary>
    private async Task WriteAsync(HttpListenerResponse response, int status)
    {
        using var body = new MemoryStream();
        // Disposing the writer flushes it, so body.Length is complete by the time it is read.
        using (var json = new Utf8JsonWriter(body))
        {
            json.WriteStartObject();
            lock (_lock)
            {
                json.WriteString("state", _state);
                json.WriteString("phase", _phase);
                json.WriteString("version", _version);
                json.WriteString("message", _message);
                json.WriteString("output", _output);
                if (_exitCode is int exitCode) json.WriteNumber("exitCode", exitCode);
            }
            json.WriteEndObject();
        }

        response.StatusCode = status;
        response.ContentType = "application/json";
        response.ContentLength64 = body.Length;
        await response.OutputStream.WriteAsync(body.ToArray());
        response.Close();
    }
}
