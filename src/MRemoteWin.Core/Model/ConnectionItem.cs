using System;
using System.Collections.Generic;
using System.Linq;
using MRemoteWin;

namespace MRemoteWin.Core;

/// <summary>A folder or a connection of the tree. Folders hold Children; a connection's Children is null.</summary>
public sealed class ConnectionItem
{
    public ConnectionItem(string name, ConnectionProtocol proto)
    {
        Name = name;
        Proto = proto;
        // Port is set from the protocol once; a later change of Proto leaves it as it is.
        Port = ConnectionProtocols.DefaultPort(proto);
    }

    public static ConnectionItem Folder(string name) =>
        new(name, ConnectionProtocol.RDP) { IsFolder = true, Children = [], Port = 0 };

    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; }
    public bool IsFolder { get; init; }
    /// <summary>
    /// Null for a connection, a list (possibly empty) for a folder; walks rely on this to tell them
    /// apart.
    /// </summary>
    public List<ConnectionItem>? Children { get; set; }
    public bool IsExpanded { get; set; }
    public string Host { get; set; } = "";
    public int Port { get; set; }
    public ConnectionProtocol Proto { get; set; }
    public ItemIcon? Icon { get; set; }
    public ItemColor? Color { get; set; }
    public string DescriptionText { get; set; } = "";
    /// <summary>The external tool an External App connection runs, by name.</summary>
    public string? ExtApp { get; set; }
    /// <summary>The panel the connection's tab opens in; empty for the active panel.</summary>
    public string Panel { get; set; } = "";
    public string Username { get; set; } = "";
    public string Domain { get; set; } = "";
    public bool InheritUsername { get; set; }
    public bool InheritDomain { get; set; }
    public bool InheritPassword { get; set; }
    public RdpSettings Rdp { get; set; } = new();
    public SshOptions Ssh { get; set; } = new();

    /// <summary>A deep copy with the same ids.</summary>
    public ConnectionItem Clone()
    {
        // Copies every field; Rdp, Ssh and Children are replaced below so edits to the copy do not
        // reach the original.
        var copy = (ConnectionItem)MemberwiseClone();
        copy.Rdp = Rdp.Clone();
        // with { } gives a new record with the same values.
        copy.Ssh = Ssh with { };
        // Recursive, so the whole subtree is copied; a connection keeps its null Children.
        copy.Children = Children?.Select(c => c.Clone()).ToList();
        return copy;
    }
}

/// <summary>A connection's RDP settings.</summary>
public sealed class RdpSettings
{
    public RdpResolution Resolution { get; set; } = RdpResolution.Fit;
    public int ColorDepth { get; set; } = 32;
    public uint KeyboardLayout { get; set; } = KeyboardLayouts.Default;
    public bool RedirectClipboard { get; set; } = true;
    public bool RedirectSound { get; set; } = true;
    public bool SoundAtRemote { get; set; }
    public bool RedirectDrives { get; set; }
    public bool RedirectPrinters { get; set; }
    public bool RedirectSmartCards { get; set; }
    public bool ConnectToConsole { get; set; }
    public bool HighDpi { get; set; }
    public bool IgnoreCertificate { get; set; }
    public string GatewayHost { get; set; } = "";
    public bool DisplayWallpaper { get; set; }
    public bool DisplayThemes { get; set; } = true;
    public bool FontSmoothing { get; set; } = true;
    public bool DesktopComposition { get; set; } = true;
    public bool CacheBitmaps { get; set; } = true;
    public bool Nla { get; set; } = true;
    public string LoadBalanceInfo { get; set; } = "";
    public int IdleMinutes { get; set; }

    /// <summary>
    /// A field copy is a full copy, as every field is a value or a string.
    /// </summary>
    public RdpSettings Clone() => (RdpSettings)MemberwiseClone();
}

/// <summary>A connection's SSH settings; a record so a profile applies as a copy.</summary>
public sealed record SshOptions
{
    /// <summary>More ssh arguments, split as a shell would.</summary>
    public string ExtraArguments { get; set; } = "";
    public string IdentityFile { get; set; } = "";
    public bool UseAgent { get; set; } = true;
    public bool IdentitiesOnly { get; set; }
    public string JumpHost { get; set; } = "";
    public string JumpUser { get; set; } = "";
    public int JumpPort { get; set; } = 22;

    /// <summary>Why ssh could not be started with these options, or null when it can.</summary>
    public static string? ValidationError(SshOptions options)
    {
        // A control character in the key path, such as a line break, is refused.
        if (options.IdentityFile.Any(char.IsControl)) return Strings.SshKeyUnreadable;
        // An empty jump host means none and is not checked; JumpUser is checked on its own even
        // when the host is empty.
        if (options.JumpHost.Length > 0 && !ConnectionValidation.IsHost(options.JumpHost)) return Strings.SshBadHost;
        // The jump user is written before the host as user@host.
        if (options.JumpUser.Length > 0 && (!ConnectionValidation.IsHost(options.JumpUser) || options.JumpUser.Contains(':')))
            return Strings.SshBadHost;
        return null;
    }
}

/// <summary>How an RDP session sizes its desktop.</summary>
public enum RdpResolution
{
    /// <summary>Follows the pane: the desktop is resized with it.</summary>
    Fit,
    /// <summary>
    /// No fixed size either; FixedSize returns null for it as for Fit and SmartSize.
    /// </summary>
    Fullscreen,
    /// <summary>A pane-sized desktop, stretched by smart sizing.</summary>
    SmartSize,
    R1024,
    R1280,
    R1920,
}

public static class RdpResolutions
{
    /// <summary>The fixed desktop size of a resolution, or null when it follows the pane.</summary>
    public static (int Width, int Height)? FixedSize(RdpResolution resolution) => resolution switch
    {
        RdpResolution.R1024 => (1024, 768),
        RdpResolution.R1280 => (1280, 1024),
        RdpResolution.R1920 => (1920, 1080),
        _ => null,
    };
}

/// <summary>The keyboard layouts an RDP session can ask for, by Windows layout id.</summary>
public static class KeyboardLayouts
{
    /// <summary>Turkish Q.</summary>
    public const uint Default = 0x0000041F;

    /// <summary>
    /// Titles are in each layout's own language; the first entry has the same id as Default.
    /// </summary>
    private static readonly (uint Id, string Title)[] Layouts =
    [
        (0x0000041F, "Türkçe Q"),
        (0x0001041F, "Türkçe F"),
        (0x00000409, "English (United States)"),
        (0x00000809, "English (United Kingdom)"),
        (0x00000407, "Deutsch"),
        (0x0000040C, "Français"),
        (0x00000410, "Italiano"),
        (0x0000040A, "Español"),
        (0x00000419, "Русский"),
    ];

    /// <summary>
    /// In the order of Layouts.
    /// </summary>
    public static IReadOnlyList<uint> All { get; } = Layouts.Select(l => l.Id).ToArray();

    public static string Title(uint id) =>
        Layouts.FirstOrDefault(l => l.Id == id).Title ?? id.ToString("X8", System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>The username, domain and password a session signs in with, inheritance applied.</summary>
public sealed record ResolvedCredentials(string Username, string Domain, string Password);
