using System;
using System.Collections.Generic;
using MRemoteWin.Core;
using MRemoteWin.Platform;

namespace MRemoteWin.ViewModels;

/// <summary>The quick-connect bar: a protocol menu, an input box that clears after a connection, and the recently used.</summary>
public sealed class QuickConnectViewModel : ObservableObject
{
    private SessionManager _sessions;

    /// <summary>Where the protocol and the history are persisted - null when nothing is on disk.</summary>
    private string? _settingsPath;

    private List<string> _history;

    /// <summary>Opens through <paramref name="sessions"/>; the protocol and history last saved come back.</summary>
    public QuickConnectViewModel(SessionManager sessions, string? settingsPath)
    {
        _sessions = sessions;
        _settingsPath = settingsPath;
        // With no settings path the defaults are used and nothing is read from disk.
        var saved = settingsPath is null ? new AppSettings() : AppSettings.Load(settingsPath);
        // The saved list is copied so later edits to the history never alter the loaded settings;
        // a missing history becomes empty.
        _history = [.. saved.QuickConnectHistory ?? []];
        // A missing or unrecognised saved protocol falls back to the first one offered.
        _proto = ConnectionProtocols.FromWire(saved.QuickConnectProtocol) ?? Protocols[0];
    }

    /// <summary>Every protocol offered ahead of the connection.</summary>
    public static IReadOnlyList<ConnectionProtocol> Protocols => QuickConnect.Protocols;

    /// <summary>The destinations connected before, most recent first.</summary>
    public IReadOnlyList<string> History => _history;

    private ConnectionProtocol _proto;

    /// <summary>The protocol the next connection will use.</summary>
    public ConnectionProtocol Proto
    {
        get => _proto;
        set
        {
            if (!Set(ref _proto, value)) return;
            OnPropertyChanged(nameof(ProtoName));
            // Only a real change is persisted, because Set returns false when the value is
            // unchanged.
            Save(s => s with { QuickConnectProtocol = ConnectionProtocols.Wire(value) });
        }
    }

    /// <summary>The menu's checks bind the selected protocol's name.</summary>
    public string ProtoName => ConnectionProtocols.Wire(_proto);

    private string _text = "";

    /// <summary>What the user has typed into the quick-connect box.</summary>
    public string Text
    {
        get => _text;
        // Editing the box drops the warning from the last failed enter.
        set { if (Set(ref _text, value)) IsInvalid = false; }
    }

    private bool _isInvalid;

    /// <summary>True after an enter that could not be read as a connection, so the box can warn instead of failing silently.</summary>
    public bool IsInvalid
    {
        get => _isInvalid;
        private set => Set(ref _isInvalid, value);
    }

    /// <summary>Connects to the typed destination, with the chosen protocol.</summary>
    public bool Connect() => Connect(Text, Proto);

    /// <summary>Connects from a recently used destination - protocol and address taken together.</summary>
    public bool ConnectRecent(string line)
    {
        var space = line.IndexOf(' ');
        // A history line reads "<protocol> <destination>", split at the first space; a line with
        // no space or an unknown protocol is refused and leaves Proto alone.
        if (space < 0 || ConnectionProtocols.FromWire(line[..space]) is not { } proto) return false;

        // Setting Proto first makes the menu follow the recent choice and persists it.
        Proto = proto;
        return Connect(line[(space + 1)..], proto);
    }

    /// <summary>Clears the history, in memory and on disk.</summary>
    public void ClearHistory()
    {
        _history = [];
        OnPropertyChanged(nameof(History));
        Save(s => s with { QuickConnectHistory = [] });
    }

    private bool Connect(string entry, ConnectionProtocol proto)
    {
        var item = QuickConnect.Connection(entry, proto);
        if (item is null)
        {
            // A blank or whitespace-only entry fails without a warning.
            IsInvalid = entry.Trim().Length > 0;
            return false;
        }

        // Stored in the same "<protocol> <name>" form that ConnectRecent splits, with 10 as the
        // history limit.
        _history = QuickConnect.Remember($"{ConnectionProtocols.Wire(proto)} {item.Name}", _history, 10);
        OnPropertyChanged(nameof(History));
        Save(s => s with { QuickConnectHistory = [.. _history] });

        Text = "";
        // Opened with the item's username and domain and an empty password.
        _sessions.Open(item, true, new ResolvedCredentials(item.Username, item.Domain, ""));
        return true;
    }

    /// <summary>Reads, amends and writes back the settings file, so the other settings are left alone.</summary>
    private void Save(Func<AppSettings, AppSettings> change)
    {
        // With no settings path, changes stay in memory only.
        if (_settingsPath is not null) change(AppSettings.Load(_settingsPath)).Save(_settingsPath);
    }
}
