/*
 * Stand-in for the BelleNia web servers, which cannot be had here: portal.example (base game files
 * and realm status) and updates.example (client release and launcher self-update), over HTTPS on
 * port 443 with the certificate in stubs/. Usage: Server <data folder> <benilla.exe> [newer BelleNia.exe].
 * At start it makes up the game files in the data folder and computes the manifest, the release
 * list and the signed launcher note from the real bytes it serves. The file "settings" in the data
 * folder is read at every request: realm=online:<players>|offline|malformed, broken=yes serves every
 * file with its last byte changed, rate=<bytes per second> slows file downloads.
 */
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

string data = Path.GetFullPath(args[0]), stubs = Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/'));
while (!File.Exists(Path.Combine(stubs, "ca.crt"))) stubs = Path.GetDirectoryName(stubs);
string Hex(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
byte[] MadeUp(string path, int size)
{   // The same content at every start, so a finished install stays complete.
    if (!File.Exists(path))
    {   var bytes = new byte[size]; new Random(size).NextBytes(bytes);
        Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllBytes(path, bytes); }
    return File.ReadAllBytes(path);
}
var files = new Dictionary<string, byte[]>(StringComparer.Ordinal);
var assets = new List<object>();
foreach (var (name, size) in new[] { ("Wow.exe", 1536000), ("Data/patch.MPQ", 2097152),
    ("Data/ruRU/speech-ruRU.MPQ", 3145728), ("Data/ruRU/locale-ruRU.MPQ", 1048576) })
{   byte[] bytes = MadeUp(Path.Combine(data, "base", name), size);
    files["portal.example/base/12340/" + name] = bytes;
    assets.Add(new { path = name, size = bytes.Length, sha256 = Hex(bytes) });
}
byte[] manifest = JsonSerializer.SerializeToUtf8Bytes(new { schema = 1, build = 12340, files = assets });
var client = new[] { ("benilla.exe", File.ReadAllBytes(args[1])), ("patch-W.MPQ", MadeUp(Path.Combine(data, "patch-W.MPQ"), 524288)) };
string release = Hex(Encoding.ASCII.GetBytes(string.Join(",", client.Select(c => Hex(c.Item2))))).Substring(0, 12);
foreach (var (name, bytes) in client) files["updates.example/downloads/client/" + release + "/" + name] = bytes;
byte[] releaseList = JsonSerializer.SerializeToUtf8Bytes(new { release, files = client.Select(c =>
    new { name = c.Item1, size = c.Item2.Length, sha256 = Hex(c.Item2) }) });
string note = null;
if (args.Length > 2)
{   byte[] build = File.ReadAllBytes(args[2]);
    string signed = "WR1\n" + AssemblyName.GetAssemblyName(args[2]).Version + "\n" + build.Length + "\n" + Hex(build) + "\n";
    using var rsa = RSA.Create(); rsa.ImportFromPem(File.ReadAllText(Path.Combine(stubs, "launcher-key.pem")));
    note = signed + Convert.ToBase64String(rsa.SignData(Encoding.ASCII.GetBytes(signed), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) + "\n";
    files["updates.example/downloads/launcher/" + Hex(build) + "/BelleNia.exe"] = build;
}
Dictionary<string, string> Settings()
{   string path = Path.Combine(data, "settings");
    return (File.Exists(path) ? File.ReadAllLines(path) : new string[0]).Select(line => line.Split('=', 2))
        .Where(pair => pair.Length == 2).ToDictionary(pair => pair[0].Trim(), pair => pair[1].Trim());
}

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 443, listen =>
    listen.UseHttps(X509Certificate2.CreateFromPemFile(Path.Combine(stubs, "server.crt"), Path.Combine(stubs, "server.key")))));
var app = builder.Build();
app.Run(async context =>
{   var settings = Settings();
    string key = context.Request.Host.Host + context.Request.Path.Value, realm;
    var response = context.Response;
    if (key == "portal.example/account/server-status")
    {   settings.TryGetValue("realm", out realm);
        response.ContentType = "application/json";
        await response.WriteAsync(realm == "offline" ? "{\"online\":false}" : realm?.StartsWith("online:") == true
            ? "{\"online\":true,\"players\":" + int.Parse(realm.Substring(7)) + "}" : "{\"online\":\"n/a\",");
    }
    else if (key == "portal.example/base/12340/manifest.json") await response.Body.WriteAsync(manifest);
    else if (key == "updates.example/downloads/client/release.json") await response.Body.WriteAsync(releaseList);
    else if (key == "updates.example/downloads/launcher.txt" && note != null) await response.WriteAsync(note);
    else if (files.TryGetValue(key, out byte[] bytes))
    {   if (settings.GetValueOrDefault("broken") == "yes") { bytes = (byte[])bytes.Clone(); bytes[^1] ^= 0xFF; }
        long from = 0; string range = context.Request.Headers.Range;
        if (range != null && range.StartsWith("bytes=") && range.EndsWith("-") && long.TryParse(range[6..^1], out from) && from < bytes.Length)
        {   response.StatusCode = 206;
            response.Headers.ContentRange = "bytes " + from + "-" + (bytes.Length - 1) + "/" + bytes.Length; }
        else from = 0;
        response.ContentLength = bytes.Length - from;
        int rate = int.Parse(settings.GetValueOrDefault("rate", "0"));
        for (long at = from; at < bytes.Length; at += 65536)
        {   int count = (int)Math.Min(65536, bytes.Length - at);
            await response.Body.WriteAsync(bytes.AsMemory((int)at, count), context.RequestAborted);
            if (rate > 0) await Task.Delay(count * 1000 / rate, context.RequestAborted);
        }
    }
    else response.StatusCode = 404;
});
app.Run();
