// Stand-in for the publisher's signing and its HTTPS release feed.
// dotnet run --project stubs/FeedServer -- <folder> <port> <channel>=<version>...
// Signs a release of stubs/ide for each argument, writes distribution.json and cert.pem into <folder>
// and serves <folder>/ide/ on https://localhost:<port>/ to requests with the folder's token.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using TelviRel.Stubs;

var folder = Directory.CreateDirectory(args[0]).FullName;
var port = int.Parse(args[1]);
// The key and the token stay between runs, so an installed trust file and a copied distribution.json
// stay valid when a newer version is published.
using var key = RSA.Create(3072);
var keyFile = Path.Combine(folder, "signing-key.pem");
if (File.Exists(keyFile)) key.ImportFromPem(File.ReadAllText(keyFile));
else File.WriteAllText(keyFile, key.ExportPkcs8PrivateKeyPem());
var tokenFile = Path.Combine(folder, "token.txt");
if (!File.Exists(tokenFile)) File.WriteAllText(tokenFile, Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32)));
var token = File.ReadAllText(tokenFile);

var feed = Path.Combine(folder, "ide");
// Only the channels named now are published; releases and packages of earlier runs stay for repairs.
if (Directory.Exists(Path.Combine(feed, "channels"))) Directory.Delete(Path.Combine(feed, "channels"), true);
var package = Publisher.Pack(Path.Combine(AppContext.BaseDirectory, "ide"));
foreach (var (channel, version) in args.Skip(2).Select(a => a.Split('=', 2)).Select(p => (p[0], p[1])))
    foreach (var (path, bytes) in Publisher.Publish(key, channel, version, package))
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, path))!);
        File.WriteAllBytes(Path.Combine(folder, path), bytes);
    }

using var tlsKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
var request = new CertificateRequest("CN=localhost", tlsKey, HashAlgorithmName.SHA256);
var names = new SubjectAlternativeNameBuilder();
names.AddDnsName("localhost");
request.CertificateExtensions.Add(names.Build());
using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
File.WriteAllText(Path.Combine(folder, "cert.pem"), certificate.ExportCertificatePem());
File.WriteAllText(Path.Combine(folder, "distribution.json"),
    JsonSerializer.Serialize(new { feed = $"https://localhost:{port}/", token, trust = Publisher.Trust(key) }));

var builder = WebApplication.CreateBuilder();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenLocalhost(port, listen => listen.UseHttps(certificate)));
var app = builder.Build();
app.Run(async context =>
{
    var path = Path.GetFullPath(Path.Combine(folder, context.Request.Path.Value!.TrimStart('/')));
    if (context.Request.Headers.Authorization != "Bearer " + token) context.Response.StatusCode = 401;
    else if (!path.StartsWith(feed + Path.DirectorySeparatorChar) || !File.Exists(path)) context.Response.StatusCode = 404;
    else
    {
        context.Response.ContentLength = new FileInfo(path).Length;
        await context.Response.SendFileAsync(path);
    }
});
app.Run();
