using Velopack.Sources;

namespace MRemoteWin.Updates;

/// <summary>Where updates come from and whether the launch looks for one. The feed's address is
/// <c>MRM_UPDATE_URL</c>; the program knows no address of its own.</summary>
public static class UpdatePolicy
{
    /// <summary>The feed at <paramref name="endpoint"/>: a web address, or a folder holding the
    /// releases; null without one.</summary>
    public static IUpdateSource? Source(string? endpoint)
    {
        // Null, empty or blank gives no feed.
        if (string.IsNullOrWhiteSpace(endpoint)) return null;
        // Only http and https count as web addresses. Any other text, even another absolute URI,
        // is taken as a folder path.
        return Uri.TryCreate(endpoint, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            ? new SimpleWebSource(uri)
            : new SimpleFileSource(new DirectoryInfo(endpoint));
    }

    /// <summary>Only an installed build updates itself, never against a test store, and only with a feed to ask.</summary>
    public static bool ShouldCheck(bool installed, bool testStore, string? endpoint)
        => installed && !testStore && !string.IsNullOrWhiteSpace(endpoint);
}
