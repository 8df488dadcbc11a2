using System;
using System.Collections.Generic;
using System.Linq;

namespace MRemoteWin.Core;

/// <summary>A folder's or connection's tint; its title is the resource FolderColor{name}.</summary>
public enum ItemColor
{
    Red,
    Orange,
    Yellow,
    Green,
    Teal,
    Blue,
    Purple,
    Pink,
    /// <summary>
    /// Gray has no case in Rgb. Gray, and any colour added without a case, falls to 0x7A7574.
    /// </summary>
    Gray,
}

/// <summary>An icon a folder or connection can show instead of its default glyph; its title is FolderIcon{name}.</summary>
public enum ItemIcon
{
    /// <summary>
    /// Icons lists each group in declaration order, so moving a member here moves it in the icon
    /// menu.
    /// </summary>
    System,
    Shield,
    Key,
    Wrench,
    Gear,
    Globe,
    WifiRouter,
    Network,
    NetworkWarning,
    Phone,
    Website,
    Cloud,
    Server,
    Database,
    Memory,
    HardDrive,
    ComputerSetup,
    Desktop,
    Laptop,
    Server2,
    ServerMultiple,
    Fingerprint,
    Laptop2,
    Connector,
    Connector2,
    WifiLaptop,
    Alert,
    Done,
    Cancel,
    Warning,
    Flag,
    Grid,
    Laptop3,
    WifiEthernet,
    Router,
    CloudLightning,
    ApiProxy,
    Dashboard,
    CloudLightning2,
    CloudDismiss,
    Airplane,
    CommandPrompt,
    Code,
    Bug,
    Repair,
    Settings,
    Processing,
    Lab,
    Pulse,
    Diagnostic,
    Chart,
    Caution,
    Clock,
    Calendar,
    Mail,
    Message,
    Document,
    Label,
    Photo,
    Music,
    Sun,
    Moon,
}

/// <summary>The headings the icon menu sorts the icons under; the title is IconGroup{name}.</summary>
public enum ItemIconGroup
{
    Devices,
    Network,
    Security,
    Tools,
    Status,
    /// <summary>
    /// Every icon GroupOf does not name falls here, so the Other group also takes any new icon
    /// until it is added to an arm.
    /// </summary>
    Other,
}

/// <summary>The colours behind the tints and the icons of each group.</summary>
public static class ItemStyle
{
    /// <summary>The tint as 0xRRGGBB.</summary>
    public static uint Rgb(ItemColor color) => color switch
    {
        ItemColor.Red => 0xE81123,
        ItemColor.Orange => 0xF7630C,
        ItemColor.Yellow => 0xFFB900,
        ItemColor.Green => 0x10893E,
        ItemColor.Teal => 0x00B7C3,
        ItemColor.Blue => 0x0078D4,
        ItemColor.Purple => 0x8764B8,
        ItemColor.Pink => 0xE3008C,
        _ => 0x7A7574,
    };

    /// <summary>The icons under a heading, in the enum's order; every icon is in exactly one group.</summary>
    public static IReadOnlyList<ItemIcon> Icons(ItemIconGroup group) =>
        Enum.GetValues<ItemIcon>().Where(i => GroupOf(i) == group).ToList();

    /// <summary>
    /// Each icon matches the first arm that names it, so each one belongs to exactly one group.
    /// Airplane, Grid, Mail, Message, Document, Label, Photo, Music, Sun and Moon reach Other
    /// through the default arm.
    /// </summary>
    private static ItemIconGroup GroupOf(ItemIcon icon) => icon switch
    {
        ItemIcon.System or ItemIcon.Desktop or ItemIcon.Laptop or ItemIcon.Laptop2 or ItemIcon.Laptop3
            or ItemIcon.Phone or ItemIcon.Server or ItemIcon.Server2 or ItemIcon.ServerMultiple
            or ItemIcon.Database or ItemIcon.Memory or ItemIcon.HardDrive or ItemIcon.ComputerSetup => ItemIconGroup.Devices,
        ItemIcon.Globe or ItemIcon.WifiRouter or ItemIcon.Network or ItemIcon.NetworkWarning or ItemIcon.Website
            or ItemIcon.Cloud or ItemIcon.Connector or ItemIcon.Connector2 or ItemIcon.WifiLaptop
            or ItemIcon.WifiEthernet or ItemIcon.Router or ItemIcon.CloudLightning or ItemIcon.CloudLightning2
            or ItemIcon.CloudDismiss or ItemIcon.ApiProxy => ItemIconGroup.Network,
        ItemIcon.Shield or ItemIcon.Key or ItemIcon.Fingerprint => ItemIconGroup.Security,
        ItemIcon.Wrench or ItemIcon.Gear or ItemIcon.Settings or ItemIcon.Repair or ItemIcon.CommandPrompt
            or ItemIcon.Code or ItemIcon.Bug or ItemIcon.Processing or ItemIcon.Lab or ItemIcon.Pulse
            or ItemIcon.Diagnostic or ItemIcon.Chart or ItemIcon.Dashboard => ItemIconGroup.Tools,
        ItemIcon.Alert or ItemIcon.Done or ItemIcon.Cancel or ItemIcon.Warning or ItemIcon.Caution
            or ItemIcon.Flag or ItemIcon.Clock or ItemIcon.Calendar => ItemIconGroup.Status,
        _ => ItemIconGroup.Other,
    };
}
