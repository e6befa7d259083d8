using System.Diagnostics;
using TelviRel.Stubs;
using TelviRel.Updater;

namespace TelviRel.Tests;

public class InstallationServiceTests
{
    /// <summary>A service on a fresh root, with the release's package downloaded into it.</summary>
    static (InstallationService Service, string Package, byte[] Envelope) Downloaded()
    {
        var feed = Publisher.Publish(Signed.Key, "stable", "1.0.0", Signed.Package);
        var service = new InstallationService(new ManagedInstallation(Path.Combine(Signed.Folder(), "IDE ü")));
        var package = Path.Combine(service.Installation.Root, "packages", Path.GetFileName(feed.Keys.Single(k => k.StartsWith("ide/packages/"))));
        ManagedInstallation.AtomicWrite(package, Signed.Package);
        return (service, package, Signed.Envelope(feed, "stable"));
    }

    [Fact]
    public async Task InstallStartRepairAndUninstall()
    {
        var (service, package, envelope) = Downloaded();
        var hash = ReleaseFormat.Hash(envelope);
        await service.Install(package, envelope, Signed.Trust, false, false);
        Assert.Equal(hash, service.Installation.State!.Current);
        await Assert.ThrowsAsync<IOException>(() => service.Install(package, envelope, Signed.Trust, false, false));
        using (var ide = Process.GetProcessById(await service.StartAndVerify()))
        {
            Assert.False(ide.HasExited);
            ide.Kill(entireProcessTree: true);
        }

        var desktop = Path.Combine(service.Installation.VersionDirectory(hash), "desktop", "TelviRel.Desktop");
        File.AppendAllText(desktop, "damaged");
        Assert.Throws<InvalidDataException>(() => service.Installation.VerifyInstalled(hash, ReleaseFormat.Rid));
        await service.Install(package, envelope, Signed.Trust, true, true);
        service.Installation.VerifyInstalled(hash, ReleaseFormat.Rid);

        // A launcher that exits without the handshake fails the start.
        File.WriteAllText(service.Installation.Launcher, "#!/bin/sh\nexit 3\n");
        await Assert.ThrowsAsync<IOException>(() => service.StartAndVerify());

        var foreign = Path.Combine(service.Installation.VersionDirectory(hash), "user-project.keep");
        File.WriteAllText(foreign, "kept");
        service.Uninstall();
        Assert.False(service.Exists);
        Assert.Equal([foreign], Directory.GetFileSystemEntries(service.Installation.Root, "*", SearchOption.AllDirectories)
            .Where(path => !Directory.Exists(path)));
    }

    [Fact]
    public async Task CancelledInstallActivatesNothing()
    {
        var (service, package, envelope) = Downloaded();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            service.Install(package, envelope, Signed.Trust, false, false, null, new CancellationToken(true)));
        Assert.False(service.Exists);
        Assert.False(File.Exists(service.Installation.Launcher));
    }

    [Fact]
    public void SelectChannelKeepsTheOtherSettings()
    {
        var data = Signed.Folder();
        var settings = Path.Combine(data, "settings.json");
        InstallationService.SelectChannel("preview", data);
        Assert.Equal("{\"UpdateChannel\":\"preview\"}", File.ReadAllText(settings));
        File.WriteAllText(settings, "{\"ProjectFolder\":null,\"UpdateChannel\":\"preview\",\"CodeInstructions\":\"kept\"}");
        InstallationService.SelectChannel("stable", data);
        Assert.Equal("{\"ProjectFolder\":null,\"UpdateChannel\":\"stable\",\"CodeInstructions\":\"kept\"}", File.ReadAllText(settings));
    }
}
