/*
 * Scans the program's XAML and C# sources with regular expressions to compare the resource keys
 * they define with the keys they look up. A second test checks that every string key the code asks
 * for has an entry in both the English and the Turkish resource text files. Both tests find the
 * source tree by walking up from the test binary's folder to the solution file. They skip build
 * output under obj and bin, so generated copies do not count.
 */
using System.Text.RegularExpressions;

namespace MRemoteWin.Core.Tests;

/// <summary>
/// Reads the program's markup and code: a resource key that is used but defined nowhere stops
/// a window from opening on Windows, which the build here cannot see.
/// </summary>
public class ResourceKeyTests
{
    private static readonly string Program = Path.Combine(RepoRoot(), "src", "MRemoteWin");

    /// <summary>
    /// Climbs parent folders from the test's output folder until one holds MRemoteWin.sln.
    /// </summary>
    private static string RepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "MRemoteWin.sln"))) dir = dir.Parent!;
        return dir.FullName;
    }

    private static IEnumerable<string> Sources(string pattern) =>
        Directory.EnumerateFiles(Program, pattern, SearchOption.AllDirectories)
            .Where(f => !f.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}")
                && !f.Contains($"{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}"));

    [Fact]
    public void EveryResourceKeyUsedIsDefined()
    {
        var markup = Sources("*.xaml").Select(File.ReadAllText).ToList();
        var code = Sources("*.cs").Select(File.ReadAllText).ToList();
        // Definitions are x:Key attributes in markup, plus assignments in code of the form
        // Resources, a quoted name in brackets, then an equals sign.
        var defined = markup.SelectMany(t => Regex.Matches(t, "x:Key=\"([^\"]+)\"").Select(m => m.Groups[1].Value))
            .Concat(code.SelectMany(t => Regex.Matches(t, "Resources\\[\"([^\"]+)\"\\]\\s*=").Select(m => m.Groups[1].Value)))
            .ToHashSet();
        // Uses are StaticResource or DynamicResource markup extensions, plus every quoted literal
        // inside the parentheses of a FindResource, TryFindResource or SetResourceReference call.
        // Keys written as {x:Static ...} name a member rather than a literal key, so they are
        // dropped.
        var used = markup.SelectMany(t => Regex.Matches(t, "\\{(?:StaticResource|DynamicResource)\\s+([^}\\s]+)\\}").Select(m => m.Groups[1].Value))
            .Concat(code.SelectMany(t => Regex.Matches(t, "(?:FindResource|TryFindResource|SetResourceReference)\\(([^;]*)\\)")
                .SelectMany(m => Regex.Matches(m.Groups[1].Value, "\"([^\"]+)\"").Select(s => s.Groups[1].Value))))
            .Where(k => !k.StartsWith("{x:Static", StringComparison.Ordinal))
            .ToHashSet();
        // Sorting the missing keys makes the failure message list them in a stable order.
        Assert.Empty(used.Except(defined).Order());
    }

    [Fact]
    public void EveryStringHasAnEnglishAndATurkishEntry()
    {
        var keys = Regex.Matches(File.ReadAllText(Path.Combine(Program, "Strings.cs")),
            "Get\\(\"([^\"]+)\"\\)").Select(m => m.Groups[1].Value).ToHashSet();
        // Keys built from enum member names never appear as a literal Get call, so they are added
        // here: a member named X needs FolderColorX.
        keys.UnionWith(Enum.GetNames<ItemColor>().Select(c => $"FolderColor{c}"));
        keys.UnionWith(Enum.GetNames<ItemIcon>().Select(i => $"FolderIcon{i}"));
        keys.UnionWith(Enum.GetNames<ItemIconGroup>().Select(g => $"IconGroup{g}"));
        foreach (var file in new[] { "Strings.restext", "Strings.tr.restext" })
        {
            // Lines without an equals sign and comment lines starting with # or ; are skipped. The
            // key is the trimmed text before the first equals sign.
            var entries = File.ReadAllLines(Path.Combine(Program, file))
                .Where(l => l.Contains('=') && !l.StartsWith('#') && !l.StartsWith(';'))
                .Select(l => l[..l.IndexOf('=')].Trim()).ToHashSet();
            Assert.Empty(keys.Except(entries).Order());
        }
    }
}
