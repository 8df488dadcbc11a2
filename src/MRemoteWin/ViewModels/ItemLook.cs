/*
 * Turns folder tint and icon enum values into frozen WPF brushes, glyph strings and localized
 * titles, and builds the menu options for changing a stored item's color or icon. ColorOptions and
 * IconGroups each read the item's current value from the ConnectionStore once. They mark the
 * matching option as checked and give every option a RelayCommand that writes back through
 * SetColor or SetIcon for the same id.
 */
using System.Windows.Input;
using System.Windows.Media;
using MRemoteWin.Core;

namespace MRemoteWin.ViewModels;

/// <summary>One choice in an icon-menu submenu.</summary>
public sealed record StyleOption(
    string Title,
    string? Glyph,
    Brush? Swatch,
    bool IsChecked,
    ICommand Command);

/// <summary>One icon-menu group and its options.</summary>
public sealed record IconMenuEntry(
    string Title,
    IReadOnlyList<StyleOption>? Options,
    ICommand? Command = null,
    bool IsChecked = false);

/// <summary>
/// How folders look: the tints and the icons.
/// </summary>
public static class ItemLook
{
    /// <summary>
    /// Built once, when the class is first used, with one entry for each defined ItemColor value.
    /// </summary>
    private static readonly Dictionary<ItemColor, Brush> Brushes =
        Enum.GetValues<ItemColor>().ToDictionary(
            c => c,
            c =>
            {
                uint rgb = ItemStyle.Rgb(c);
                // Rgb packs the color as 0xRRGGBB, and each shift plus byte cast keeps eight bits:
                // 0x3366CC gives red 0x33, green 0x66 and blue 0xCC.
                Brush brush = new SolidColorBrush(Color.FromRgb(
                    (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));
                // A frozen brush is read-only and usable from any thread, so one instance can be
                // shared by every menu item and control that asks for this color.
                brush.Freeze();
                return brush;
            });

    /// <summary>The folder glyph used when no other icon applies.</summary>
    public const string FolderGlyph = "\uE8B7";

    /// <summary>
    /// The indexer throws KeyNotFoundException for an integer cast to ItemColor that is not a
    /// declared member.
    /// </summary>
    public static Brush BrushFor(ItemColor color) => Brushes[color];

    /// <summary>
    /// Any icon not listed here falls back to FolderGlyph, so the result is never null.
    /// </summary>
    public static string Glyph(ItemIcon icon) => icon switch
    {
        ItemIcon.System => "\uE735",
        ItemIcon.Shield => "\uEB52",
        ItemIcon.Key => "\uE7C1",
        ItemIcon.Wrench => "\uE8EC",
        ItemIcon.Gear => "\uE718",
        ItemIcon.Globe => "\uE945",
        ItemIcon.WifiRouter => "\uECAD",
        ItemIcon.Network => "\uE968",
        ItemIcon.NetworkWarning => "\uEE94",
        ItemIcon.Phone => "\uE753",
        ItemIcon.Website => "\uEDA2",
        ItemIcon.Cloud => "\uE950",
        ItemIcon.Server => "\uF158",
        ItemIcon.Database => "\uE7B8",
        ItemIcon.Memory => "\uEBD2",
        ItemIcon.HardDrive => "\uE701",
        ItemIcon.ComputerSetup => "\uEC05",
        ItemIcon.Desktop => "\uE71B",
        ItemIcon.Laptop => "\uE774",
        ItemIcon.Server2 => "\uE7E8",
        ItemIcon.ServerMultiple => "\uE7F4",
        ItemIcon.Fingerprint => "\uE7F8",
        ItemIcon.Laptop2 => "\uE8EA",
        ItemIcon.Connector => "\uE749",
        ItemIcon.Connector2 => "\uE722",
        ItemIcon.WifiLaptop => "\uE765",
        ItemIcon.Alert => "\uE7FC",
        ItemIcon.Done => "\uE72E",
        ItemIcon.Cancel => "\uE8D7",
        ItemIcon.Warning => "\uEA18",
        ItemIcon.Flag => "\uE77B",
        ItemIcon.Grid => "\uE716",
        ItemIcon.Laptop3 => "\uE80F",
        ItemIcon.WifiEthernet => "\uE821",
        ItemIcon.Router => "\uE825",
        ItemIcon.CloudLightning => "\uE719",
        ItemIcon.ApiProxy => "\uE7BF",
        ItemIcon.Dashboard => "\uE95E",
        ItemIcon.CloudLightning2 => "\uE7BE",
        ItemIcon.CloudDismiss => "\uE804",
        ItemIcon.Airplane => "\uE709",
        ItemIcon.CommandPrompt => "\uE756",
        ItemIcon.Code => "\uE943",
        ItemIcon.Bug => "\uEBE8",
        ItemIcon.Repair => "\uE90F",
        ItemIcon.Settings => "\uE713",
        ItemIcon.Processing => "\uE9F5",
        ItemIcon.Lab => "\uF196",
        ItemIcon.Pulse => "\uF133",
        ItemIcon.Diagnostic => "\uE9D9",
        ItemIcon.Chart => "\uE9D2",
        ItemIcon.Caution => "\uE7BA",
        ItemIcon.Clock => "\uE823",
        ItemIcon.Calendar => "\uE787",
        ItemIcon.Mail => "\uE715",
        ItemIcon.Message => "\uE8BD",
        ItemIcon.Document => "\uE8A5",
        ItemIcon.Label => "\uF0E3",
        ItemIcon.Photo => "\uE91B",
        ItemIcon.Music => "\uEC4F",
        ItemIcon.Sun => "\uE706",
        ItemIcon.Moon => "\uE708",
        _ => FolderGlyph
    };

    /// <summary>The option's name in the current language.</summary>
    public static string Title(ItemColor color) => Strings.Get($"FolderColor{color}");

    /// <summary>
    /// The resource key is the prefix plus the enum member's name, so ItemIcon.Globe looks up
    /// "FolderIconGlobe", and renaming a member changes its key.
    /// </summary>
    public static string Title(ItemIcon icon) => Strings.Get($"FolderIcon{icon}");

    public static string Title(ItemIconGroup group) => Strings.Get($"IconGroup{group}");

    public static IReadOnlyList<StyleOption> ColorOptions(ConnectionStore store, Guid id)
    {
        // This is null both when the item has no color and when the store has no item for the id,
        // and either way the Default option is the checked one.
        ItemColor? current = store.Item(id)?.Color;
        // Default comes first, with no swatch, and its command clears the color by passing null.
        var options = new List<StyleOption>
        {
            new(Strings.FolderColorDefault, null, null, current is null,
                new RelayCommand(() => store.SetColor(id, null)))
        };
        // Each lambda captures its own c, so every command sets its own color; the options follow
        // enum declaration order.
        options.AddRange(Enum.GetValues<ItemColor>().Select(c => new StyleOption(
            Title(c), null, BrushFor(c), current == c, new RelayCommand(() => store.SetColor(id, c)))));
        return options;
    }

    public static IReadOnlyList<(string Title, IReadOnlyList<StyleOption> Options)> IconGroups(
        ConnectionStore store, Guid id)
    {
        // Checked states are computed once, when the list is built, so a later change shows only
        // in a newly built list.
        ItemIcon? current = store.Item(id)?.Icon;
        // The cast makes the tuple element match the declared return type, and ToList creates each
        // RelayCommand once instead of on every enumeration.
        return Enum.GetValues<ItemIconGroup>()
            .Select(g => (
                Title(g),
                (IReadOnlyList<StyleOption>)ItemStyle.Icons(g)
                    .Select(i => new StyleOption(
                        Title(i),
                        Glyph(i),
                        null,
                        current == i,
                        new RelayCommand(() => store.SetIcon(id, i))))
                    .ToList()))
            .ToList();
    }

    /// <summary>
    /// IconGroups offers no option that clears the icon; this command does it by passing null.
    /// </summary>
    public static ICommand DefaultIconCommand(ConnectionStore store, Guid id)
        => new RelayCommand(() => store.SetIcon(id, null));
}
