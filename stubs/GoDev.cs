/*
 * go.dev's stand-in, for machines that cannot reach go.dev; it is not go.dev and knows nothing of its
 * releases. Started as `dotnet run stubs/GoDev.cs -- PORT FOLDER`, it answers on 127.0.0.1:PORT:
 * GET /dl/?mode=json with a release listing made from the goVERSION.windows-ARCH.msi files in FOLDER,
 * newest version first, and GET /dl/FILE with that file's bytes. Anything else gets 404.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

var name = new Regex(@"^go((\d+(?:\.\d+)+)(?:(beta|rc)(\d+))?)\.windows-([a-z0-9]+)\.msi$");
string folder = args[1];
using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{args[0]}/");
listener.Start();
Console.WriteLine($"go.dev stand-in on http://127.0.0.1:{args[0]}/dl/ for {Path.GetFullPath(folder)}");
while (true)
{
    HttpListenerContext context = await listener.GetContextAsync();
    string path = context.Request.Url!.AbsolutePath;
    var installers = Directory.GetFiles(folder, "*.msi")
        .Select(file => name.Match(Path.GetFileName(file)))
        .Where(match => match.Success)
        // A release comes after its betas and release candidates, and a release candidate after the betas.
        .OrderByDescending(match => (Version.Parse(match.Groups[2].Value), match.Groups[3].Value switch { "beta" => 0, "rc" => 1, _ => 2 },
            match.Groups[4].Success ? int.Parse(match.Groups[4].Value) : 0))
        .ToList();
    byte[]? body = null;
    if (path == "/dl/" && context.Request.QueryString["mode"] == "json")
    {
        using var stream = new MemoryStream();
        using (var json = new Utf8JsonWriter(stream))
        {
            json.WriteStartArray();
            foreach (Match match in installers)
            {
                string version = match.Groups[1].Value;
                json.WriteStartObject();
                json.WriteString("version", "go" + version);
                json.WriteBoolean("stable", !match.Groups[3].Success);
                json.WriteStartArray("files");
                json.WriteStartObject();
                json.WriteString("filename", match.Value);
                json.WriteString("os", "windows");
                json.WriteString("arch", match.Groups[5].Value);
                json.WriteString("kind", "installer");
                json.WriteString("sha256", Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(Path.Combine(folder, match.Value)))));
                json.WriteEndObject();
                json.WriteEndArray();
                json.WriteEndObject();
            }
            json.WriteEndArray();
        }
        body = stream.ToArray();
        context.Response.ContentType = "application/json";
    }
    else if (installers.Find(match => path == "/dl/" + match.Value) is Match installer)
    {
        body = File.ReadAllBytes(Path.Combine(folder, installer.Value));
    }

    context.Response.StatusCode = body is null ? 404 : 200;
    if (body is not null) await context.Response.OutputStream.WriteAsync(body);
    context.Response.Close();
}
