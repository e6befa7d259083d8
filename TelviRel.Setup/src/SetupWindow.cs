/*
 * Runs a per-user setup window that checks a chosen release channel and then installs, updates,
 * repairs, starts or uninstalls the managed installation. Opened loads the Distribution. Check
 * then fetches the newest release for the selected channel into available, and Perform downloads
 * that package and hands it to InstallationService.Install on a worker thread. Every long action
 * goes through Run, which owns the busy flag, the cancellation source and the button states. The
 * committing flag marks the point after which cancelling is no longer offered. Uninstall copies
 * the running executable to a temporary folder and hands control to that copy before the window
 * closes.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using TelviRel.Updater;

namespace TelviRel.Setup;

internal sealed class SetupWindow : Window
{
    private readonly InstallationService service = new(new ManagedInstallation(null));
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock releaseText = new() { TextWrapping = TextWrapping.Wrap, MaxHeight = 170 };
    private readonly ComboBox channel = new() { ItemsSource = new[] { "stable", "preview" }, SelectedIndex = 0, Width = 180 };
    private readonly ProgressBar progress = new() { Minimum = 0, Maximum = 100, Height = 12 };
    private readonly Button refresh = new() { Content = "Check again" };
    private readonly Button install = new() { Content = "Install", IsEnabled = false };
    private readonly Button repair = new() { Content = "Repair" };
    private readonly Button launch = new() { Content = "Start IDE" };
    private readonly Button remove = new() { Content = "Uninstall" };
    private readonly Button cancel = new() { Content = "Cancel", IsEnabled = false };
    private readonly CheckBox desktopShortcut = new() { Content = "Create desktop shortcut", IsChecked = false };
    private readonly CheckBox startAfter = new() { Content = "Start IDE after installation", IsChecked = true };
    private readonly Button confirmRemove = new() { Content = "Confirm uninstall", IsVisible = false };
    /// <summary>
    /// Null until Opened loads it; while it is null, Check and Perform return without doing
    /// anything.
    /// </summary>
    private Distribution? distribution;
    /// <summary>
    /// Result of the latest accepted Check: the verified manifest plus the raw envelope bytes that
    /// are later passed to Install. It is null when no eligible release exists or while a check is
    /// pending.
    /// </summary>
    private (ReleaseManifest Manifest, byte[] Envelope)? available;
    /// <summary>
    /// Exists only while Run is executing an action; the Cancel button and window closing signal
    /// it.
    /// </summary>
    private CancellationTokenSource? operation;
    /// <summary>
    /// Set for the whole of Run; while set it blocks new checks and makes Closing refuse to close
    /// the window.
    /// </summary>
    private bool busy;
    /// <summary>
    /// True once the install reports its Activate phase; from then on Cancel is disabled and
    /// closing the window no longer cancels.
    /// </summary>
    private bool committing;
    /// <summary>
    /// Incremented by each Check, so a slower earlier check cannot overwrite a newer result; a
    /// check that finds a different value when its request returns drops its result.
    /// </summary>
    private int generation;

    public SetupWindow()
    {
        Title = "GraphLab Studio Setup";
        Width = 660;
        Height = 610;
        MinWidth = 580;
        MinHeight = 520;
        // Button labels and the visibility of repair, start and uninstall follow whether an
        // installation exists at startup; Perform turns them on after a success.
        var isInstalled = service.Exists;
        install.Content = isInstalled ? "Update" : "Install";
        repair.IsVisible = launch.IsVisible = remove.IsVisible = isInstalled;
        var scroll = new ScrollViewer();
        var panel = new StackPanel { Margin = new Avalonia.Thickness(28), Spacing = 16 };
        panel.Children.Add(new TextBlock { Text = "GraphLab Studio", FontSize = 28 });
        panel.Children.Add(new TextBlock { Text = "Install for this user. No administrator rights required.", TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = $"Location: {service.Installation.Root}", TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 12,
            Children =
            {
                new TextBlock { Text = "Release channel", VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center },
                channel,
                refresh
            }
        });
        panel.Children.Add(releaseText);
        panel.Children.Add(desktopShortcut);
        panel.Children.Add(startAfter);
        panel.Children.Add(progress);
        panel.Children.Add(status);
        panel.Children.Add(new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Children = { install, repair, launch, remove, cancel } });
        panel.Children.Add(confirmRemove);
        panel.Children.Add(new TextBlock
        {
            Text = "Projects, settings and SDKs are retained during repair and uninstall.",
            TextWrapping = TextWrapping.Wrap
        });
        scroll.Content = panel;
        Content = scroll;

        // Ignores selection changes before the window is shown and during an operation, so
        // releases are not refetched mid-operation.
        channel.SelectionChanged += async (_, _) => { if (IsVisible && !busy) await Check(); };
        refresh.Click += async (_, _) => { if (!busy) await Check(); };
        install.Click += async (_, _) => await Perform(false);
        repair.Click += async (_, _) => await Perform(true);
        launch.Click += async (_, _) => await Run(async _ =>
        {
            Status("Starting IDE…");
            await service.StartAndVerify();
            Status("IDE startup confirmed.");
        });
        // Only signals the token; the running action decides when it actually stops.
        cancel.Click += (_, _) => operation?.Cancel();
        remove.Click += (_, _) =>
        {
            confirmRemove.IsVisible = true;
            Status("Remove the IDE application and its downloaded packages? Projects, settings and SDKs will be kept.");
        };
        confirmRemove.Click += (_, _) => BeginUninstall();
        Closing += (_, e) =>
        {
            // While an operation runs, closing is refused; before the Activate phase the close
            // request also cancels the operation, and after it the install is allowed to finish.
            if (!busy) return;
            e.Cancel = true;
            if (!committing) operation?.Cancel();
        };
        Opened += async (_, _) =>
        {
            try
            {
                distribution = Distribution.Load();
                // With --uninstall the release check is skipped and only the removal confirmation
                // is offered.
                if (!Program.Arguments.Contains("--uninstall")) await Check();
            }
            catch (Exception ex) { Error(ex); }
            if (Program.Arguments.Contains("--uninstall"))
            {
                confirmRemove.IsVisible = true;
                Status("Confirm removal below. Projects, settings and SDKs are kept.");
            }
            // With exactly the two arguments --ui-probe and a path, writes the window title and
            // whether the Distribution loaded as JSON to that path.
            if (Program.Arguments.Length == 2 && Program.Arguments[0] == "--ui-probe")
                ManagedInstallation.AtomicWrite(Program.Arguments[1],
                    System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new { Title, HandlersAttached = distribution is not null }));
        };
    }

    private void Status(string text) => status.Text = text;

    private async Task Check()
    {
        if (distribution is null) return;
        // Captures this check's generation before awaiting, for the staleness test after the
        // request.
        var mine = ++generation;
        var selected = (string)channel.SelectedItem!;
        install.IsEnabled = false;
        available = null;
        Status($"Checking {selected} releases…");
        try
        {
            using var client = distribution.Client();
            var result = await client.Check(selected, "0.0.0-0", ReleaseFormat.Rid);
            // Discarded if a newer check started or an operation began while the request was in
            // flight.
            if (mine != generation || busy) return;
            available = result;
            // Sizes are rounded up to whole MiB, and a fixed 128 MiB is added to the required
            // space; a 50 MiB package that unpacks to 200 MiB shows 50 MB to download and 378 MB
            // required.
            releaseText.Text = result is null
                ? "No eligible release is available."
                : $"{result.Value.Manifest.Version} · {Math.Ceiling(result.Value.Manifest.PackageSize / 1_048_576d)} MB download\n" +
                  $"Required free space: {Math.Ceiling((result.Value.Manifest.UnpackedSize + result.Value.Manifest.PackageSize + 134_217_728L) / 1_048_576d)} MB\n" +
                  $"Available at installation location: {Math.Floor(ManagedInstallation.AvailableSpace(service.Installation.Root) / 1_048_576d)} MB\n\n{result.Value.Manifest.ReleaseNotes}";
            install.IsEnabled = result is not null;
            Status("Ready. " + (selected == "preview" ? "Preview releases may be less stable." : ""));
        }
        catch (System.Net.Http.HttpRequestException ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            if (mine == generation && !busy)
            {
                releaseText.Text = $"No {selected} release is published.";
                Status(selected == "stable" ? "You may explicitly select Preview above, or return when Stable is available." : "Please try again later.");
            }
        }
        catch (Exception ex)
        {
            if (mine == generation && !busy) Error(ex);
        }
    }

    private async Task Perform(bool repairing)
    {
        // Install and update need a checked release, while repair rebuilds its manifest from the
        // installed copy.
        if (distribution is null || !repairing && available is null) return;
        var selected = (string)channel.SelectedItem!;
        // Snapshot taken before Run, so the action uses the release the user saw even if available
        // changes later.
        var chosen = available;
        await Run(async token =>
        {
            // Takes the installation lock and releases it at once, before any download starts; no
            // lock is held across the download.
            using (service.Installation.Lock(true)) { }
            byte[] envelope;
            ReleaseManifest manifest;
            if (repairing)
            {
                // Repair re-reads the stored envelope of the current version and verifies it again
                // against the distribution's trust, so the reinstalled package matches the
                // installed release.
                envelope = File.ReadAllBytes(Path.Combine(service.Installation.VersionDirectory(service.Installation.State.Current!), "ide-release.json"));
                manifest = ReleaseFormat.VerifyRelease(envelope, distribution.Trust, ReleaseFormat.Rid);
            }
            else (manifest, envelope) = chosen!.Value;
            ManagedInstallation.RequireSpace(
                manifest,
                ManagedInstallation.AvailableSpace(service.Installation.Root));
            // Packages are stored under their SHA-256 value, so the same release always maps to
            // the same file.
            var package = Path.Combine(service.Installation.Root, "packages", $"{manifest.PackageSha256}.zip");
            Status($"Downloading {manifest.Version}…");
            using var client = distribution.Client();
            await client.Download(manifest, package, new Progress<long>(bytes =>
            {
                progress.IsIndeterminate = false;
                // Percentage of the declared package size, e.g. 25 MiB received of a 50 MiB
                // package gives 50.
                progress.Value = 100.0 * bytes / manifest.PackageSize;
            }), token);
            // Progress<T> posts callbacks to the context it was created on, so these UI updates
            // run on the UI thread even though Install runs on a worker thread.
            var updates = new Progress<InstallProgress>(p =>
            {
                committing = p.Phase == "Activate";
                cancel.IsEnabled = !committing;
                Status(p.Phase == "Activate" ? "Completing installation…" : p.Phase + "…");
            });
            // Install runs off the UI thread; the token lets it stop before activation.
            await Task.Run(() => service.Install(package, envelope, distribution.Trust,
                    true, repairing, updates, token), token);
            // Holds the lock only while the channel choice and integration (desktop shortcut
            // option included) are recorded.
            using (service.Installation.Lock(true))
            {
                // Repair keeps the previously selected channel.
                if (!repairing) InstallationService.SelectChannel(selected);
                Integration.Register(service.Installation, manifest.Version, desktopShortcut.IsChecked == true);
            }
            repair.IsVisible = launch.IsVisible = remove.IsVisible = true;
            install.Content = "Update";
            Status($"Installed {manifest.Version}.");
            if (startAfter.IsChecked == true)
            {
                Status("Verifying IDE startup…");
                await service.StartAndVerify();
                Status("Installation complete. IDE startup confirmed.");
            }
        });
    }

    /// <summary>
    /// Wraps every long action: it disables the action buttons, provides a fresh token and always
    /// restores the UI in finally, whether the action succeeded, was cancelled or failed.
    /// </summary>
    private async Task Run(Func<CancellationToken, Task> action)
    {
        busy = true;
        committing = false;
        install.IsEnabled = repair.IsEnabled = launch.IsEnabled = remove.IsEnabled = confirmRemove.IsEnabled = false;
        cancel.IsEnabled = true;
        progress.IsIndeterminate = true;
        operation = new CancellationTokenSource();
        try { await action(operation.Token); }
        catch (OperationCanceledException)
        {
            // The message depends on whether the Activate phase had started when cancellation
            // surfaced.
            Status(committing
                ? "Installation is completing; cancellation is no longer available."
                : "Installation was cancelled before changing the active release.");
        }
        catch (Exception ex) { Error(ex); }
        finally
        {
            busy = false;
            committing = false;
            // Install is re-enabled only if a checked release is still available.
            install.IsEnabled = available is not null;
            repair.IsEnabled = launch.IsEnabled = remove.IsEnabled = confirmRemove.IsEnabled = true;
            cancel.IsEnabled = false;
            progress.IsIndeterminate = false;
            operation.Dispose();
            operation = null;
        }
    }

    /// <summary>
    /// Uninstall is done by a copy of this executable, so the original files can be removed after
    /// this process exits.
    /// </summary>
    private void BeginUninstall()
    {
        try
        {
            // Takes the installation lock and releases it immediately before handing off; nothing
            // is held across the hand-off.
            using (service.Installation.Lock(true)) { }
            // A new GUID-named temporary folder per attempt; on Unix it and the helper are
            // restricted to the owning user.
            var root = Path.Combine(Path.GetTempPath(), "graphlab-uninstall-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(root, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            // The copy takes the file name of the installation's maintenance executable.
            var helper = Path.Combine(root, Path.GetFileName(Integration.Maintenance(service.Installation)));
            File.Copy(Environment.ProcessPath!, helper);
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(helper, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            var start = new System.Diagnostics.ProcessStartInfo(helper) { UseShellExecute = false };
            // The helper receives the installation root and this process's id as separate
            // arguments, so paths with spaces need no quoting.
            foreach (var value in new[] { "--finish-uninstall", service.Installation.Root, Environment.ProcessId.ToString() })
                start.ArgumentList.Add(value);
            System.Diagnostics.Process.Start(start);
            // Closing right after the start lets this process exit so the helper can proceed.
            Close();
        }
        catch (Exception ex) { Error(ex); }
    }

    /// <summary>
    /// Shows the message together with the log folder and overwrites a single last-error file, so
    /// only the most recent failure is kept.
    /// </summary>
    private void Error(Exception error)
    {
        var text = error.Message;
        // DoNotVerify returns the path even if the folder does not exist yet; it is created below.
        var logDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "TelviRel", "setup-logs");
        try
        {
            Directory.CreateDirectory(logDirectory);
            File.WriteAllText(Path.Combine(logDirectory, "last-error.txt"),
                $"{DateTimeOffset.UtcNow} {error.GetType().Name}: {text}");
        }
        catch (IOException) { }
        Status($"{text}\nDiagnostics: {logDirectory}");
    }
}
