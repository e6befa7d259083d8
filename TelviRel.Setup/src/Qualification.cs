/*
 * Runs an end-to-end qualification of the installer inside a fresh scratch directory. It points
 * TELVIREL_DATA_DIR at a private data folder and seeds a settings file. It then downloads the
 * newest release for the chosen channel, installs it, registers integration, starts and kills the
 * desktop app, damages its executable, reinstalls to repair it and uninstalls. Each stage throws
 * on failure. The outcome is written atomically as JSON to the report path, and the finally block
 * restores the environment variable and clears the integration root.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;
using TelviRel.Updater;

namespace TelviRel.Setup;

// Exercises the published installer in an explicitly disposable directory.
internal static class Qualification
{
    public static async Task<int> Run(string[] args)
    {
        // Needs exactly four arguments, with args[2] as the channel "stable" or "preview"; any
        // other input returns exit code 2 before anything is created.
        if (args.Length != 4 || args[2] is not ("stable" or "preview")) return 2;
        var root = Path.GetFullPath(args[1]);
        var report = Path.GetFullPath(args[3]);
        // Refuses an existing root so the run only writes into a directory it created itself.
        if (Directory.Exists(root)) throw new IOException("Qualification requires a fresh directory.");
        Directory.CreateDirectory(root);
        var data = Path.Combine(root, "user-data");
        Directory.CreateDirectory(data);
        var settings = Path.Combine(data, "settings.json");
        var originalData = Environment.GetEnvironmentVariable("TELVIREL_DATA_DIR");
        Environment.SetEnvironmentVariable("TELVIREL_DATA_DIR", data);
        try
        {
            // The marker text in this settings file is checked after installation and again after
            // uninstall.
            File.WriteAllText(settings, "{\"ProjectFolder\":null,\"CodeInstructions\":\"preserved by setup\"}");
            var distribution = Distribution.Load();
            using var client = distribution.Client();
            // "0.0.0-0" is reported as the installed version, which sorts below any other semantic
            // version.
            var release = await client.Check(args[2], "0.0.0-0", ReleaseFormat.Rid);
            if (release is null) throw new IOException("No release available.");
            // The install root contains a non-ASCII letter and spaces, so path handling is
            // exercised.
            var service = new InstallationService(new ManagedInstallation(Path.Combine(root, "IDE ü spaces")));
            // The package file is named after its SHA-256 value under the installation's packages
            // folder.
            var package = Path.Combine(service.Installation.Root, "packages", release.Value.Manifest.PackageSha256 + ".zip");
            Console.WriteLine("Qualification: download signed IDE package");
            await client.Download(release.Value.Manifest, package);
            Console.WriteLine("Qualification: initial installation");
            await service.Install(package, release.Value.Raw, distribution.Trust, false, false);
            InstallationService.SelectChannel(args[2], data);
            if (!File.ReadAllText(settings).Contains("preserved by setup")) throw new IOException("Settings were not preserved.");
            // A GUID in "N" format (32 hex digits, no hyphens) gives each run its own integration
            // root.
            Integration.QualificationRoot = Path.Combine(root, "integration-" + Guid.NewGuid().ToString("N"));
            Integration.Register(service.Installation, release.Value.Manifest.Version, true);
            Integration.VerifyRegistration(service.Installation);
            Console.WriteLine("Qualification: desktop startup handshake");
            var pid = await service.StartAndVerify();
            // The whole process tree is killed and awaited so the executable can be modified
            // afterwards.
            using (var process = Process.GetProcessById(pid)) { process.Kill(entireProcessTree: true); await process.WaitForExitAsync(); }
            var version = service.Installation.VersionDirectory(service.Installation.State!.Current);
            var executable = Path.Combine(version, "desktop", "TelviRel.Desktop" + (OperatingSystem.IsWindows() ? ".exe" : ""));
            // Up to 50 attempts, 100 ms apart (about 5 s); an IOException on attempt 49 is not
            // caught and ends up in the failure report.
            for (var attempt = 0;; ++attempt)
            {
                try { await File.AppendAllTextAsync(executable, "corrupt-test"); break; }
                catch (IOException) when (attempt < 49) { await Task.Delay(100); }
            }
            Console.WriteLine("Qualification: repair damaged binary");
            // Installs again from the same package with both flags true, then verifies the current
            // version's files.
            await service.Install(package, release.Value.Raw, distribution.Trust, true, true);
            service.Installation.VerifyInstalled(service.Installation.State!.Current, ReleaseFormat.Rid);
            // This file sits inside the version directory, and the check after uninstall requires
            // it still to exist.
            var projectFile = Path.Combine(version, "user-project.keep");
            File.WriteAllText(projectFile, "must survive uninstall");
            Console.WriteLine("Qualification: uninstall and preserve user data");
            service.Uninstall();
            Integration.Unregister(service.Installation);
            if (!File.Exists(projectFile) || !File.ReadAllText(settings).Contains("preserved by setup")) throw new IOException("Uninstall removed user data.");
            // Every flag is a constant true, because any failed stage throws before this point.
            ManagedInstallation.AtomicWrite(report, JsonSerializer.SerializeToUtf8Bytes(new
            {
                schema = 1, Format = ReleaseFormat.Rid,
                installer = typeof(Qualification).Assembly.GetName().Version?.ToString(),
                release = release.Value.Manifest.Version, signedDownload = true, sha256Verified = true,
                install = true, startup = true, corruptRepair = true, uninstall = true, userDataPreserved = true
            }, ReleaseFormat.Json));
            return 0;
        }
        catch (Exception ex)
        {
            // Any exception becomes an ok=false report carrying its message, with exit code 1.
            ManagedInstallation.AtomicWrite(report, JsonSerializer.SerializeToUtf8Bytes(new { schema = 1, ok = false, error = ex.Message }, ReleaseFormat.Json));
            return 1;
        }
        finally
        {
            Integration.QualificationRoot = null;
            // Restores the previous value, so a variable that was unset before is removed again.
            Environment.SetEnvironmentVariable("TELVIREL_DATA_DIR", originalData);
        }
    }
}
