using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using MRemoteWin;

namespace MRemoteWin.Core;

/// <summary>A program the user registered to run against a connection; one argument per entry,
/// each passed to the program as it is, with the connection's placeholders filled in.</summary>
public sealed record ExternalTool(Guid Id, string Name, string Executable, IReadOnlyList<string> Arguments);

/// <summary>The registered tools, kept as a JSON file.</summary>
public sealed class ExternalToolLibrary(string path, Backups? backups = null)
{
    /// <summary>The tools in the file, read now. An unreadable file throws.</summary>
    public IReadOnlyList<ExternalTool> Tools => JsonListFile.Load<ExternalTool>(path);

    /// <summary>Adds the tool, or replaces the one with its id.</summary>
    public void Save(ExternalTool tool)
    {
        // External App connections name their tool, so a name stands for one tool only.
        var tools = JsonListFile.Load<ExternalTool>(path);
        // Names compare ignoring case, as ExternalApp.Prepare looks them up. The tool's own id is
        // excluded, so saving it unchanged passes.
        if (tools.Any(t => t.Id != tool.Id && string.Equals(t.Name, tool.Name, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException(string.Format(Strings.ExternalToolNameTaken, tool.Name));
        // A trial fill with empty values, only so a bad placeholder throws FormatException before
        // anything is written. The result is discarded.
        foreach (var argument in tool.Arguments) ExternalTools.Fill(argument, "", "", 0, "");
        var index = tools.FindIndex(t => t.Id == tool.Id);
        // Replacing in place keeps the tool's position in the file.
        if (index >= 0) tools[index] = tool;
        else tools.Add(tool);
        JsonListFile.Save(path, tools, backups);
    }

    public void Delete(Guid id)
    {
        var tools = JsonListFile.Load<ExternalTool>(path);
        // Saves only when something was removed, so an unknown id leaves the file and its backups
        // untouched.
        if (tools.RemoveAll(t => t.Id == id) > 0) JsonListFile.Save(path, tools, backups);
    }
}

/// <summary>A tool made ready to start for one connection: the exact program and arguments.</summary>
public sealed class ExternalToolLaunch(string executable, IReadOnlyList<string> arguments)
{
    public string Executable { get; } = executable;
    public IReadOnlyList<string> Arguments { get; } = arguments;

    /// <summary>The command as one line, quoted the way Windows splits it, to show before running.</summary>
    public string Preview => string.Join(" ", new[] { Executable }.Concat(Arguments).Select(SshLaunch.Quote));

    /// <summary>Starts the program itself, no shell between: each argument reaches it unchanged.</summary>
    public ProcessStartInfo StartInfo()
    {
        // No shell: the program is started directly, and ArgumentList quotes each argument for it.
        var start = new ProcessStartInfo(Executable) { UseShellExecute = false };
        foreach (var argument in Arguments) start.ArgumentList.Add(argument);
        return start;
    }
}

/// <summary>Fills a tool's placeholders from a connection. The ones the window's help lists:
/// {name}, {host}, {port} and {user} (any case); {{ and }} stand for a brace.</summary>
public static class ExternalTools
{
    /// <summary>
    /// User is the given username, not the connection's own Username.
    /// </summary>
    public static ExternalToolLaunch Prepare(ExternalTool tool, ConnectionItem target, string username) =>
        new(tool.Executable, tool.Arguments
            .Select(a => Fill(a, target.Name, target.Host, target.Port, username)).ToArray());

    /// <summary>The argument with its placeholders filled; an unknown name or a lone brace is a FormatException.</summary>
    internal static string Fill(string argument, string name, string host, int port, string user)
    {
        var filled = new StringBuilder();
        for (var i = 0; i < argument.Length; i++)
        {
            var c = argument[i];
            // A doubled brace is a literal: "{{x}}" gives "{x}". It is checked first so that "}}"
            // is not taken as a stray closing brace.
            if ((c == '{' || c == '}') && i + 1 < argument.Length && argument[i + 1] == c)
            {
                filled.Append(c);
                i++;
                continue;
            }
            // A single '}' outside a placeholder is malformed.
            if (c == '}') throw Malformed(argument);
            if (c != '{')
            {
                filled.Append(c);
                continue;
            }
            // A placeholder runs to the next '}', so "{ho{st}" names "ho{st", which is unknown.
            var end = argument.IndexOf('}', i + 1);
            if (end < 0) throw Malformed(argument);
            // Names match ignoring case, so "{HOST}" is "{host}". "{}" is unknown and throws. The
            // port is written in invariant digits.
            filled.Append(argument[(i + 1)..end].ToLowerInvariant() switch
            {
                "name" => name,
                "host" => host,
                "port" => port.ToString(CultureInfo.InvariantCulture),
                "user" => user,
                _ => throw Malformed(argument),
            });
            // Goes on after the '}' of the placeholder.
            i = end;
        }
        return filled.ToString();
    }

    private static FormatException Malformed(string argument) =>
        new(string.Format(Strings.ExternalToolBadPlaceholder, argument));
}

/// <summary>Runs an External App connection: the tool its ExtApp names, filled from the connection.</summary>
public static class ExternalApp
{
    /// <summary>KeyNotFoundException when no tool has the connection's ExtApp name.</summary>
    public static ExternalToolLaunch Prepare(ConnectionItem item, IReadOnlyList<ExternalTool> tools, string username)
    {
        // First tool whose name matches ignoring case; Save keeps names unique under the same
        // rule. A null ExtApp is reported with an empty name.
        var tool = tools.FirstOrDefault(t => string.Equals(t.Name, item.ExtApp, StringComparison.OrdinalIgnoreCase))
                   ?? throw new KeyNotFoundException(string.Format(Strings.ExtAppToolMissing, item.ExtApp ?? ""));
        return ExternalTools.Prepare(tool, item, username);
    }
}
