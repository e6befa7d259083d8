using TelviRel.Setup;
using TelviRel.Updater;

namespace TelviRel.Tests;

public class SetupTests
{
    [Fact]
    public async Task QualificationRefusesArgumentsOfTheWrongShape()
    {
        var root = Path.Combine(Signed.Folder(), "fresh");
        Assert.Equal(2, await Qualification.Run(["--qualify", root, "beta", root + ".json"]));
        Assert.Equal(2, await Qualification.Run(["--qualify", root, "stable"]));
        Assert.False(Directory.Exists(root) || File.Exists(root + ".json"));
    }

    [Fact]
    public void IntegrationRegistersVerifiesAndRemovesTheEntries()
    {
        var folder = Signed.Folder();
        var installation = new ManagedInstallation(Path.Combine(folder, "IDE ü"));
        ManagedInstallation.AtomicWrite(installation.Launcher, []);
        Integration.QualificationRoot = Path.Combine(folder, "integration");
        try
        {
            Integration.Register(installation, "1.0.0", false);
            Integration.VerifyRegistration(installation);
            var entry = Path.Combine(Integration.QualificationRoot, "applications", "telvirel-graphlab-studio.desktop");
            Assert.Contains($"Exec=\"{installation.Launcher}\"\n", File.ReadAllText(entry));
            File.Delete(Path.Combine(Integration.QualificationRoot, "applications", "telvirel-graphlab-studio-uninstall.desktop"));
            Assert.Throws<IOException>(() => Integration.VerifyRegistration(installation));

            Integration.Unregister(installation);
            Assert.Equal([installation.Launcher], Directory.GetFileSystemEntries(folder, "*", SearchOption.AllDirectories)
                .Where(path => !Directory.Exists(path)));
        }
        finally { Integration.QualificationRoot = null; }
    }
}
