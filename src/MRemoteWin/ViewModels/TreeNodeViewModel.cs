using System;
using System.Collections.Generic;
using System.Linq;
using MRemoteWin.Core;

namespace MRemoteWin.ViewModels;

/// <summary>One row of the connection tree.</summary>
public sealed class TreeNodeViewModel : ObservableObject
{
    private readonly TreeViewModel _tree;

    /// <summary>Its lines - their depth, to stand in a tree view's indentation.</summary>
    public IReadOnlyList<int> Guides { get; private set; } = [];

    /// <summary>
    /// Created only by the owning tree, one per connection id, and reused across syncs.
    /// </summary>
    internal TreeNodeViewModel(TreeViewModel tree, Guid id)
    {
        _tree = tree;
        Id = id;
    }

    /// <summary>The connection it is.</summary>
    public Guid Id { get; }

    private string _name = "", _host = "";
    private bool _isFolder;
    private ConnectionProtocol _proto;
    private int? _count;
    private bool _expanded;
    private bool _isSelected;
    private int _depth;
    private bool _hasChildren;
    private bool _isOpen;

    /// <summary>How far it sits in - how far to indent it and what to line it up under.</summary>
    public int Depth => _depth;

    /// <summary>Whether it has anything beneath it at all - the shortcut that decides whether its toggle stands for anything.</summary>
    public bool HasChildren => _hasChildren;

    /// <summary>What it is called.</summary>
    public string Name => _name;

    /// <summary>What it connects to.</summary>
    public string Host => _host;

    /// <summary>Whether it is a folder.</summary>
    public bool IsFolder => _isFolder;

    /// <summary>The protocol the row's icon stands for.</summary>
    public ConnectionProtocol Proto => _proto;

    private ItemIcon? _icon;

    /// <summary>The symbol the row shows - the protocol's own, unless the connection chose another.</summary>
    public string Glyph => _icon is { } chosen ? ItemLook.Glyph(chosen) : GlyphFor(_isFolder, _proto);

    private ItemColor? _color;

    /// <summary>The brush a connection's name is given, or the theme's own when it wears none.</summary>
    public System.Windows.Media.Brush ItemBrush => _color is { } chosen ? ItemLook.BrushFor(chosen) : null;

    /// <summary>Whether a connection wears a colour of its own.</summary>
    public bool HasItemColor => ItemBrush is not null;

    /// <summary>A folder with no icon chosen for it.</summary>
    public bool IsPlainFolder => _isFolder && _icon is null;

    /// <summary>The symbol for a folder, or for a connection of the given protocol.</summary>
    public static string GlyphFor(bool isFolder, ConnectionProtocol proto) => isFolder ? ItemLook.FolderGlyph : proto switch
    {
        ConnectionProtocol.RDP => "\uE7F4",
        ConnectionProtocol.SSH1 or ConnectionProtocol.SSH2 or ConnectionProtocol.Telnet => "\uE756",
        ConnectionProtocol.Console => "\uE8A7",
        ConnectionProtocol.VNC => "\uE7F4",
        _ => "\uE774",
    };

    /// <summary>Whether the connection has its tab open.</summary>
    public bool IsOpen
    {
        get => _isOpen;
        internal set => Set(ref _isOpen, value);
    }

    /// <summary>What a folder holds, for the count beside its name.</summary>
    public string CountText => _isFolder && _count is { } n ? n.ToString() : "";

    /// <summary>What to show for it - its name, and how to reach it when it connects.</summary>
    public string ToolTip => _isFolder ? _name : $"{_name} — {ConnectionProtocols.Wire(_proto)} {_host}";

    /// <summary>Whether its children are shown.</summary>
    public bool IsExpanded
    {
        get => _expanded;
        set
        {
            // The field is set before the store is told, so an Update arriving from that store
            // change finds nothing different and raises nothing twice.
            if (value == _expanded) return;
            _expanded = value;
            _tree.Store.SetExpanded(Id, value);
            OnPropertyChanged();
        }
    }

    /// <summary>Whether it is the one the sessions are opened on.</summary>
    public bool IsSelected => _isSelected;

    /// <summary>
    /// Selection is owned by the tree, so the setter is not public and raises only on a real
    /// change.
    /// </summary>
    internal void SetSelected(bool value)
    {
        if (_isSelected == value) return;
        _isSelected = value;
        OnPropertyChanged(nameof(IsSelected));
    }

    /// <summary>
    /// Copies the item's values in and raises change only for what differs, including derived
    /// properties such as ToolTip, Glyph and IsPlainFolder.
    /// </summary>
    internal void Update(ConnectionItem item, int? count, int depth)
    {
        if (_name != item.Name)
        {
            _name = item.Name;
            OnPropertyChanged(nameof(Name));
            OnPropertyChanged(nameof(ToolTip));
        }
        if (_host != item.Host)
        {
            _host = item.Host;
            OnPropertyChanged(nameof(Host));
            OnPropertyChanged(nameof(ToolTip));
        }
        // Glyph, ToolTip and IsPlainFolder depend on both values, so they are compared and raised
        // together.
        if (_isFolder != item.IsFolder || _proto != item.Proto)
        {
            _isFolder = item.IsFolder;
            _proto = item.Proto;
            OnPropertyChanged(nameof(IsFolder));
            OnPropertyChanged(nameof(Proto));
            OnPropertyChanged(nameof(Glyph));
            OnPropertyChanged(nameof(ToolTip));
            OnPropertyChanged(nameof(IsPlainFolder));
        }
        // A chosen icon overrides the protocol glyph and stops a folder from counting as plain.
        if (_icon != item.Icon)
        {
            _icon = item.Icon;
            OnPropertyChanged(nameof(Glyph));
            OnPropertyChanged(nameof(IsPlainFolder));
        }
        if (_color != item.Color)
        {
            _color = item.Color;
            OnPropertyChanged(nameof(ItemBrush));
            OnPropertyChanged(nameof(HasItemColor));
        }
        // Connections are always passed a null count, so only folders show one.
        if (_count != count)
        {
            _count = count;
            OnPropertyChanged(nameof(CountText));
        }
        if (_expanded != item.IsExpanded)
        {
            _expanded = item.IsExpanded;
            OnPropertyChanged(nameof(IsExpanded));
        }
        if (_depth != depth || Guides.Count != depth)
        {
            _depth = depth;
            // Depth 2 gives Guides [0, 1], one entry per indentation line.
            Guides = Enumerable.Range(0, depth).ToArray();
            OnPropertyChanged(nameof(Depth));
            OnPropertyChanged(nameof(Guides));
        }
        // A null child list and an empty one both mean no children.
        var children = item.Children is { Count: > 0 };
        if (_hasChildren != children)
        {
            _hasChildren = children;
            OnPropertyChanged(nameof(HasChildren));
        }
    }
}
