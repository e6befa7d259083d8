using System.Text;
using System.Text.RegularExpressions;
using TelviRel.Updater;

namespace TelviRel.Setup;

/// <summary>The freedesktop menu entries, the desktop shortcut and the maintenance copy of the setup.</summary>
internal static class Integration
{
    /// <summary>While set, the entries go under this folder instead of the user's own.</summary>
    public static string? QualificationRoot { get; set; }

    /// <summary>
    /// With DoNotVerify the path is built even when the folder does not exist yet. AtomicWrite
    /// creates it later.
    /// </summary>
    static string Applications => QualificationRoot is null
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "applications")
        : Path.Combine(QualificationRoot, "applications");
    static string Entry => Path.Combine(Applications, "telvirel-graphlab-studio.desktop");
    static string UninstallEntry => Path.Combine(Applications, "telvirel-graphlab-studio-uninstall.desktop");
    static string Shortcut => Path.Combine(QualificationRoot is null
        ? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolderOption.DoNotVerify)
        : Path.Combine(QualificationRoot, "Desktop"), "GraphLab Studio.desktop");

    public static string Maintenance(ManagedInstallation installation) =>
        Path.Combine(installation.Root, "maintenance", "TelviRel.Setup" + (OperatingSystem.IsWindows() ? ".exe" : ""));

    // Quoted as the Desktop Entry specification asks, since the path may hold spaces.
    static string Exec(string program, string arguments) =>
        "Exec=\"" + Regex.Replace(program, "[\"`$\\\\]", "\\$0") + "\"" + arguments + "\n";

    /// <summary>
    /// The Exec line brings its own trailing newline, so it is spliced in directly before Terminal.
    /// </summary>
    static byte[] DesktopEntry(string name, string version, string exec) =>
        Encoding.UTF8.GetBytes($"[Desktop Entry]\nType=Application\nName={name}\nComment=GraphLab Studio {version}\n{exec}Terminal=false\n");

    public static void Register(ManagedInstallation installation, string version, bool desktopShortcut)
    {
        var maintenance = Maintenance(installation);
        // When this process already runs as the maintenance copy, it skips copying the file onto
        // itself.
        if (Environment.ProcessPath != maintenance)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(maintenance)!);
            File.Copy(Environment.ProcessPath!, maintenance, true);
            var distribution = Path.Combine(AppContext.BaseDirectory, "distribution.json");
            // The maintenance copy loads distribution.json from its own folder, so the feed
            // settings are copied with it.
            if (File.Exists(distribution)) File.Copy(distribution, Path.Combine(Path.GetDirectoryName(maintenance)!, "distribution.json"), true);
        }
        var entry = DesktopEntry("GraphLab Studio", version, Exec(installation.Launcher, ""));
        ManagedInstallation.AtomicWrite(Entry, entry);
        ManagedInstallation.AtomicWrite(UninstallEntry, DesktopEntry("Uninstall GraphLab Studio", version, Exec(maintenance, " --uninstall")));
        // The shortcut reuses the menu entry's bytes, so it starts the same launcher.
        if (desktopShortcut) ManagedInstallation.AtomicWrite(Shortcut, entry);
    }

    public static void VerifyRegistration(ManagedInstallation installation)
    {
        // Contains looks for the exact quoted Exec line. Entries written for another installation
        // root therefore fail.
        if (!File.Exists(Entry) || !File.ReadAllText(Entry).Contains(Exec(installation.Launcher, ""))
            || !File.Exists(UninstallEntry) || !File.ReadAllText(UninstallEntry).Contains(Exec(Maintenance(installation), " --uninstall"))
            || !File.Exists(installation.Launcher) || !File.Exists(Maintenance(installation)))
            throw new IOException("The GraphLab Studio menu entries do not name this installation.");
    }

    public static void Unregister(ManagedInstallation installation)
    {
        var folder = Path.GetDirectoryName(Maintenance(installation))!;
        // Each file is deleted only if present, so a missing shortcut or a repeated run does not
        // throw.
        foreach (var file in new[] { Entry, UninstallEntry, Shortcut, Maintenance(installation), Path.Combine(folder, "distribution.json") })
            if (File.Exists(file)) File.Delete(file);
        // The maintenance folder is removed only when empty, so anything else placed there is
        // kept.
        if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder);
    }
}
