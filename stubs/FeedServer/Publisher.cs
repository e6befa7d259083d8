// Stand-in for the publisher's release signing, used by the stand-in feed and linked into the tests:
// packs the IDE and signs its release and channel metadata as ReleaseFormat verifies them.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using TelviRel.Updater;

namespace TelviRel.Stubs;

public static class Publisher
{
    /// <summary>The trust entry of a signing key: the lowercase SHA-256 hex of its DER public key.</summary>
    public static Dictionary<string, string> Trust(RSA key) => new()
    {
        [ReleaseFormat.Hash(key.ExportSubjectPublicKeyInfo())] = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo())
    };

    /// <summary>An envelope with the payload's JSON, signed with RSA-PSS and SHA-256.</summary>
    public static byte[] Sign(RSA key, object payload)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload, ReleaseFormat.Json);
        var signature = key.SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        return JsonSerializer.SerializeToUtf8Bytes(new SignedEnvelope(Trust(key).Keys.Single(), Convert.ToBase64String(bytes), Convert.ToBase64String(signature)), ReleaseFormat.Json);
    }

    /// <summary>A zip of the folder; on Unix the entries keep the files' modes.</summary>
    public static byte[] Pack(string folder)
    {
        using var zip = new MemoryStream();
        ZipFile.CreateFromDirectory(folder, zip);
        return zip.ToArray();
    }

    /// <summary>The feed's files, by path, for one version of the package on one channel.</summary>
    public static Dictionary<string, byte[]> Publish(RSA key, string channel, string version, byte[] package)
    {
        var packageHash = ReleaseFormat.Hash(package);
        long unpacked;
        using (var archive = new ZipArchive(new MemoryStream(package))) unpacked = archive.Entries.Sum(e => e.Length);
        var files = new Dictionary<string, byte[]> { ["ide/packages/" + packageHash + ".zip"] = package };
        var releases = new Dictionary<string, string>();
        foreach (var rid in new[] { "linux-x64", "win-x64" })
        {
            var envelope = Sign(key, new ReleaseManifest(ReleaseFormat.UpdaterVersion, "telvirel-ide-release", version, packageHash[..40], rid,
                packageHash, package.Length, unpacked, $"GraphLab Studio {version} on the {channel} channel.", ReleaseFormat.UpdaterVersion));
            releases[rid] = ReleaseFormat.Hash(envelope);
            files["ide/releases/" + releases[rid] + ".json"] = envelope;
        }
        files["ide/channels/" + channel + ".json"] = Sign(key, new ChannelManifest(ReleaseFormat.UpdaterVersion, "telvirel-ide-channel", channel, version, releases));
        return files;
    }
}
