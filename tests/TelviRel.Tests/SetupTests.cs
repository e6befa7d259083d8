using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using TelviRel.Setup;
using TelviRel.Updater;

[assembly: AvaloniaTestApplication(typeof(TelviRel.Tests.SetupTests))]

namespace TelviRel.Tests;

public class SetupTests
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    [AvaloniaFact]
    public async Task AnOperationKeepsTheOthersDisabledUntilItEnds()
    {
        // The window's installation is the default one under XDG_DATA_HOME. Its launcher confirms
        // the startup only once a file beside it exists.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Signed.Folder());
        var launcher = new ManagedInstallation(null).Launcher;
        ManagedInstallation.AtomicWrite(launcher, "#!/bin/sh\nwhile [ ! -e \"$0.go\" ]; do sleep 0.1; done\necho ok > \"$TELVIREL_STARTUP_HANDSHAKE\"\n"u8.ToArray());
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(launcher, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var window = new SetupWindow();
        window.Show();
        var buttons = window.GetLogicalDescendants().OfType<Button>().ToDictionary(button => (string)button.Content!);

        buttons["Start IDE"].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.False(buttons["Start IDE"].IsEnabled || buttons["Repair"].IsEnabled || buttons["Uninstall"].IsEnabled);
        File.WriteAllText(launcher + ".go", "");
        for (var waited = 0; waited < 300 && buttons["Cancel"].IsEnabled; waited++) await Task.Delay(100);
        Assert.True(buttons["Start IDE"].IsEnabled && buttons["Repair"].IsEnabled && buttons["Uninstall"].IsEnabled);
        window.Close();
    }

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
