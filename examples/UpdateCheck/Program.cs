// The updater library's example: checks a feed for a newer release of the installed IDE at once and
// every UpdateSchedule.Interval, until Ctrl+C.
// dotnet run --project examples/UpdateCheck -- <feed url> <token> <stable|preview> [installation root]
using TelviRel.Updater;

var installation = new ManagedInstallation(args.Length > 3 ? args[3] : null);
var installed = installation.Release(installation.State!.Current, ReleaseFormat.Rid)!.Version;
using var client = new UpdateClient(new Uri(args[0]), new SocketsHttpHandler(), () => Task.FromResult(args[1]), installation.Trust!);
using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
await UpdateSchedule.Run(async () =>
{
    var update = await client.Check(args[2], installed, ReleaseFormat.Rid, stop.Token);
    Console.WriteLine(update is null
        ? $"GraphLab Studio {installed} is current."
        : $"GraphLab Studio {update.Value.Manifest.Version} is available:\n{update.Value.Manifest.ReleaseNotes}");
}, stop.Token);
