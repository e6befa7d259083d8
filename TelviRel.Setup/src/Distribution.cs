using TelviRel.Updater;

namespace TelviRel.Setup;

/// <summary>The release feed, its token and the trusted signing keys, from distribution.json beside the setup.</summary>
internal sealed record Distribution(Uri Feed, string Token, Dictionary<string, string> Trust)
{
    public static Distribution Load() =>
        ReleaseFormat.Read<Distribution>(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "distribution.json")));

    public UpdateClient Client() => new(Feed, new SocketsHttpHandler(), () => Task.FromResult(Token), Trust);
}
