using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MRemoteWin.Core;

public enum ComponentState
{
    Available,
    Missing,
    /// <summary>The check itself could not run.</summary>
    Failed,
}

/// <summary>The outcome of checking one optional component: what was found, or what is
/// missing and how to get it.</summary>
public sealed record ComponentCheck(string Name, ComponentState State, string Detail, string Remedy)
{
    /// <summary>Runs the probe: its text means available, null means missing. A probe that
    /// throws is Failed, with the error put into <paramref name="failed"/> ({0}).</summary>
    public static ComponentCheck Run(string name, Func<string?> probe, string missing, string remedy, string failed)
    {
        try
        {
            // A probe that returns any text, even an empty one, counts as Available; only null is
            // Missing.
            return probe() is { } detail
                ? new(name, ComponentState.Available, detail, "")
                : new(name, ComponentState.Missing, missing, remedy);
        }
        catch (Exception ex)
        {
            // Any fault of the probe (registry, COM, file system) is reported, not thrown at the window.
            return new(name, ComponentState.Failed, string.Format(failed, ex.Message), remedy);
        }
    }

    /// <summary>Whether every file, relative to the folder, exists.</summary>
    public static bool HasFiles(string root, IEnumerable<string> files) =>
        files.All(f => File.Exists(Path.Combine(root, f)));
}
