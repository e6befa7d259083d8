using System.Diagnostics;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Themes.Fluent;
using TelviRel.Updater;

namespace TelviRel.Setup;

internal static class Program
{
    /// <summary>The command line, which SetupWindow reads for --uninstall and --ui-probe.</summary>
    public static string[] Arguments = [];

    [STAThread]
    public static int Main(string[] args)
    {
        Arguments = args;
        if (args.Length > 0 && args[0] == "--qualify") return Qualification.Run(args).GetAwaiter().GetResult();
        if (args.Length == 3 && args[0] == "--finish-uninstall")
        {
            // The copy started by SetupWindow.BeginUninstall: waits for the window's process to exit,
            // so that none of the installation's files are in use, then removes the installation.
            try { using var window = Process.GetProcessById(int.Parse(args[2])); window.WaitForExit(); }
            catch (ArgumentException) { }
            var installation = new ManagedInstallation(args[1]);
            new InstallationService(installation).Uninstall();
            Integration.Unregister(installation);
            return 0;
        }
        return AppBuilder.Configure<App>().UsePlatformDetect().StartWithClassicDesktopLifetime(args);
    }
}

internal sealed class App : Application
{
    public override void Initialize() => Styles.Add(new FluentTheme());

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop) desktop.MainWindow = new SetupWindow();
        base.OnFrameworkInitializationCompleted();
    }
}
