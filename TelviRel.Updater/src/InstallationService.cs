using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TelviRel.Updater;

/// <summary>A step of Install: "Verifying", "Unpacking", then "Activate".</summary>
public sealed record InstallProgress(string Phase);

/// <summary>Installs, repairs, starts and removes the IDE in one ManagedInstallation.</summary>
public sealed class InstallationService(ManagedInstallation installation)
{
    public ManagedInstallation Installation { get; } = installation;

    public bool Exists => File.Exists(Path.Combine(Installation.Root, "active.json"));

    public async Task Install(string package, byte[] envelope, IReadOnlyDictionary<string, string> trust, bool replace, bool repair,
        IProgress<InstallProgress>? progress = null, CancellationToken token = default)
    {
        using var exclusive = Installation.Lock(true);
        if (!replace && Exists) throw new IOException("GraphLab Studio is already installed here.");
        progress?.Report(new("Verifying"));
        // VerifyInstalled reads the keys from here, so they are written before any check.
        ManagedInstallation.AtomicWrite(Path.Combine(Installation.Root, "ide-trust.json"), JsonSerializer.SerializeToUtf8Bytes(trust, ReleaseFormat.Json));
        var hash = ReleaseFormat.Hash(envelope);
        var folder = Installation.VersionDirectory(hash);
        // Stage refuses a damaged version folder, so a repair removes it and unpacks it again.
        if (repair && Directory.Exists(folder))
        {
            try { Installation.VerifyInstalled(hash, ReleaseFormat.Rid); }
            catch (Exception ex) when (ex is InvalidDataException or IOException) { Directory.Delete(folder, true); }
        }
        progress?.Report(new("Unpacking"));
        await Installation.Stage(package, envelope, trust, ReleaseFormat.Rid, token);
        // The last cancellation point: from here on the active release is switched.
        token.ThrowIfCancellationRequested();
        progress?.Report(new("Activate"));
        Directory.CreateDirectory(Path.GetDirectoryName(Installation.Launcher)!);
        File.Copy(Path.Combine(folder, "launcher", Path.GetFileName(Installation.Launcher)), Installation.Launcher, true);
        var former = Exists ? Installation.State : null;
        Installation.Save(new InstallationState(hash, former?.Current != hash ? former?.Current : former.Previous));
    }

    /// <summary>Starts the installed IDE and returns its process id once it has confirmed its startup.</summary>
    public async Task<int> StartAndVerify()
    {
        var handshake = Path.Combine(Path.GetTempPath(), "telvirel-startup-" + Guid.NewGuid().ToString("N"));
        var start = new ProcessStartInfo(Installation.Launcher) { UseShellExecute = false };
        start.Environment["TELVIREL_STARTUP_HANDSHAKE"] = handshake;
        using var process = Process.Start(start)!;
        try
        {
            for (var waited = Stopwatch.StartNew(); ; await Task.Delay(100))
            {
                // Exit is read before the file, so a line written just before exiting still counts.
                var exited = process.HasExited;
                if (File.Exists(handshake) && File.ReadAllText(handshake).Contains('\n')) return process.Id;
                if (exited) throw new IOException($"GraphLab Studio exited with code {process.ExitCode} before confirming its startup.");
                if (waited.Elapsed <= TimeSpan.FromSeconds(60)) continue;
                process.Kill(entireProcessTree: true);
                throw new TimeoutException("GraphLab Studio did not confirm its startup within 60 seconds.");
            }
        }
        finally { File.Delete(handshake); }
    }

    /// <summary>Removes what installation made; any other file stays, with the folders that hold it.</summary>
    public void Uninstall()
    {
        using (Installation.Lock(true))
        {
            if (Directory.Exists(Installation.Versions))
                foreach (var folder in Directory.GetDirectories(Installation.Versions))
                {
                    var inventory = Path.Combine(folder, "installed-files.json");
                    if (!File.Exists(inventory)) continue;
                    foreach (var file in ReleaseFormat.Read<Dictionary<string, string>>(File.ReadAllBytes(inventory)).Keys
                        .Select(name => Path.Combine(folder, name)).Append(inventory))
                        if (File.Exists(file)) File.Delete(file);
                }
            var packages = Path.Combine(Installation.Root, "packages");
            if (Directory.Exists(packages))
                foreach (var package in Directory.GetFiles(packages, "*.zip")) File.Delete(package);
            foreach (var file in new[] { Installation.Launcher, Path.Combine(Installation.Root, "active.json"), Path.Combine(Installation.Root, "ide-trust.json") })
                if (File.Exists(file)) File.Delete(file);
        }
        File.Delete(Path.Combine(Installation.Root, "activation.lock"));
        RemoveEmpty(Installation.Root);
    }

    static void RemoveEmpty(string folder)
    {
        if (!Directory.Exists(folder)) return;
        foreach (var child in Directory.GetDirectories(folder)) RemoveEmpty(child);
        if (!Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder);
    }

    /// <summary>Sets "UpdateChannel" in the user's settings.json and keeps every other field.</summary>
    public static void SelectChannel(string channel, string? dataDirectory = null)
    {
        var folder = dataDirectory ?? Environment.GetEnvironmentVariable("TELVIREL_DATA_DIR")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "TelviRel", "user-data");
        var path = Path.Combine(folder, "settings.json");
        var settings = File.Exists(path) ? JsonNode.Parse(File.ReadAllBytes(path))!.AsObject() : new JsonObject();
        settings["UpdateChannel"] = channel;
        ManagedInstallation.AtomicWrite(path, JsonSerializer.SerializeToUtf8Bytes(settings));
    }
}
