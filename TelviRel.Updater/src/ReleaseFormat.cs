/*
 * Defines the signed release and channel metadata records and checks them before use. Raw bytes go
 * through Read, which limits size and nesting, rejects duplicate property names, then deserializes
 * with camelCase names and refuses unknown fields. Verify unwraps a signed envelope, ties its key
 * id to the SHA-256 of the configured public key, and checks an RSA-PSS SHA-256 signature before
 * reading the payload. VerifyRelease and VerifyChannel then add field rules for each kind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace TelviRel.Updater;

public sealed record ReleaseManifest(int SchemaVersion, string Kind, string Version, string SourceRevision, string Rid, string PackageSha256, long PackageSize, long UnpackedSize, string ReleaseNotes, int MinimumUpdaterVersion);
public sealed record ChannelManifest(int SchemaVersion, string Kind, string Channel, string Version, Dictionary<string, string> Releases);
/// <summary>
/// Payload and Signature are base64, and KeyId must equal the lowercase hex SHA-256 of the DER
/// public key it names.
/// </summary>
public sealed record SignedEnvelope(string KeyId, string Payload, string Signature);

public static class ReleaseFormat
{
    /// <summary>
    /// Serves both as the only accepted SchemaVersion and as the upper bound for
    /// MinimumUpdaterVersion.
    /// </summary>
    public const int UpdaterVersion = 1;
    public static string Rid => OperatingSystem.IsWindows() ? "win-x64" : "linux-x64";
    public static string Hash(byte[] data) => Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(data));
    /// <summary>
    /// Requires exactly 64 lowercase hex characters; \A and \z anchor the whole string, so even a
    /// trailing newline fails.
    /// </summary>
    public static void CheckHash(string value) { if (value is null || !Regex.IsMatch(value, "\\A[0-9a-f]{64}\\z")) throw new InvalidDataException("Invalid artifact hash."); }
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    /// <summary>
    /// Recurses through objects and arrays; names are compared ordinally, so "id" and "Id" count as
    /// different fields.
    /// </summary>
    internal static void CheckNoDuplicates(JsonElement e)
    {
        if (e.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var p in e.EnumerateObject())
            {
                if (!names.Add(p.Name))
                    throw new InvalidDataException("Duplicate metadata field.");
                CheckNoDuplicates(p.Value);
            }
        }
        else if (e.ValueKind == JsonValueKind.Array)
        {
            foreach (var value in e.EnumerateArray())
                CheckNoDuplicates(value);
        }
    }


    public static T Read<T>(byte[] bytes)
    {
        // The limit is 4 MiB, 4,194,304 bytes, checked before any parsing.
        if (bytes.Length > 4 * 1024 * 1024)
            throw new InvalidDataException("Metadata exceeds limit.");
        // This parse exists only for the depth limit of 24 and the duplicate check; the bytes are
        // then deserialized a second time.
        using var doc = JsonDocument.Parse(bytes, new() { MaxDepth = 24 });
        CheckNoDuplicates(doc.RootElement);
        // A top-level JSON null deserializes to null and is reported as missing metadata.
        return JsonSerializer.Deserialize<T>(bytes, Json) ?? throw new InvalidDataException("Missing metadata.");
    }
    public static T Verify<T>(byte[] envelope, IReadOnlyDictionary<string, string> keys)
    {
        var e = Read<SignedEnvelope>(envelope);
        // keys maps each key id to a base64 SubjectPublicKeyInfo.
        if (e.KeyId is null || !keys.TryGetValue(e.KeyId, out var key))
            throw new InvalidDataException("Unknown IDE signing authority.");
        byte[] payload = Convert.FromBase64String(e.Payload);
        byte[] sig = Convert.FromBase64String(e.Signature);
        using var rsa = System.Security.Cryptography.RSA.Create();
        var publicKey = Convert.FromBase64String(key);
        // A dictionary entry whose key does not hash to its own id is rejected, even if the
        // signature would verify.
        if (Hash(publicKey) != e.KeyId)
            throw new InvalidDataException("Invalid IDE trust key identity.");
        rsa.ImportSubjectPublicKeyInfo(publicKey, out var read);
        // Rejects trailing bytes after the key, keys under 3072 bits, and any signature that
        // fails.
        if (read != publicKey.Length || rsa.KeySize < 3072 || !rsa.VerifyData(payload, sig, System.Security.Cryptography.HashAlgorithmName.SHA256,
            System.Security.Cryptography.RSASignaturePadding.Pss))
            throw new InvalidDataException("Invalid IDE release signature.");
        // The decoded payload passes through Read again, so the same size, depth and duplicate
        // limits apply.
        return Read<T>(payload);
    }
    public static ReleaseManifest VerifyRelease(byte[] envelope, IReadOnlyDictionary<string, string> keys, string rid)
    {
        var m = Verify<ReleaseManifest>(envelope, keys);
        // Called only for validation; the parsed version is not kept.
        SemVersion.Parse(m.Version); CheckHash(m.PackageSha256);
        // Limits here: package at most 16 GiB, unpacked at most 32 GiB, notes at most 100000
        // characters, revision 40 to 64 lowercase hex characters.
        if (m.SchemaVersion != UpdaterVersion || m.Kind != "telvirel-ide-release" || m.Rid != rid ||
            (rid is not "linux-x64" and not "win-x64") ||
            m.SourceRevision is null || !Regex.IsMatch(m.SourceRevision, "\\A[0-9a-f]{40,64}\\z") ||
            m.PackageSize is <= 0 or > 16L * 1024 * 1024 * 1024 ||
            m.UnpackedSize is <= 0 or > 32L * 1024 * 1024 * 1024 || m.ReleaseNotes is null ||
            m.ReleaseNotes.Length > 100000 ||
            m.MinimumUpdaterVersion is < 1 or > UpdaterVersion)
            throw new InvalidDataException("Unsupported or invalid IDE release.");
        return m;
    }
    public static ChannelManifest VerifyChannel(byte[] envelope, IReadOnlyDictionary<string, string> keys, string channel)
    {
        var c = Verify<ChannelManifest>(envelope, keys);
        var version = SemVersion.Parse(c.Version);
        // Count of 2 plus both keys means exactly the two platforms and nothing else; stable
        // rejects any pre-release version.
        if (c.SchemaVersion != UpdaterVersion || c.Kind != "telvirel-ide-channel" || c.Channel != channel
            || channel is not ("stable" or "preview")
            || (channel == "stable" && version.Pre.Length > 0) || c.Releases is null
            || c.Releases.Count != 2
            || !c.Releases.ContainsKey("linux-x64") || !c.Releases.ContainsKey("win-x64"))
            throw new InvalidDataException("Invalid IDE channel.");
        foreach (var h in c.Releases.Values) CheckHash(h);
        return c;
    }
}
