/*
 * Tests the connection tree helpers on the small tree that Tree builds. Search results and match
 * ranges, path lookup and flattening, and drop target positions and permissions are all checked.
 * The rest covers bulk edit views, quick-connect parsing and history, validation, the RDP plan's
 * desktop sizing, and the reading of RDP disconnect codes.
 */
using MRemoteWin.Core;
using MRemoteWin.Rdp;

namespace MRemoteWin.Core.Tests;

public class ConnectionModelTests
{
    /// <summary>Servers/(web: Web01 Db01) (lab/(deep: web-test)) and a root connection.</summary>
    private static (ConnectionItem[] Items, ConnectionItem Servers, ConnectionItem Lab, ConnectionItem Web, ConnectionItem Db, ConnectionItem Deep, ConnectionItem Root) Tree()
    {
        // The tree places Db01 with "WEB" only in its host, in another case, and web-test two
        // folders deep. This lets search cover host-only hits and multi-level folder paths.
        var servers = ConnectionItem.Folder("Servers");
        var lab = ConnectionItem.Folder("Lab");
        var web = new ConnectionItem("Web01", ConnectionProtocol.RDP) { Host = "10.0.0.1" };
        var db = new ConnectionItem("Db01", ConnectionProtocol.SSH) { Host = "db.WEB.local" };
        var deep = new ConnectionItem("web-test", ConnectionProtocol.VNC) { Host = "t" };
        var root = new ConnectionItem("Router", ConnectionProtocol.SSH) { Host = "192.168.1.1" };
        lab.Children!.Add(deep);
        servers.Children!.AddRange([web, db, lab]);
        return ([servers, root], servers, lab, web, db, deep, root);
    }

    [Fact]
    public void SearchFindsConnectionsByNameOrHostWithTheirFolders()
    {
        var t = Tree();
        // The query is trimmed and compared without case. Hits come in tree order: Web01 by name,
        // Db01 by host alone, then web-test by name inside Lab.
        var hits = ConnectionTree.Search(t.Items, "  WEB ");
        Assert.Equal([t.Web.Id, t.Db.Id, t.Deep.Id], hits.Select(h => h.Id));
        Assert.Equal(["Servers"], hits[0].FolderPath);
        Assert.Equal(["Servers", "Lab"], hits[2].FolderPath);
        Assert.Equal("db.WEB.local", hits[1].Host);
        // The name shows the matched part, whatever its case; a hit by host alone has none.
        Assert.Equal((0, 3), ConnectionTree.MatchRange("Web01", " wEb"));
        // MatchRange returns start and length: "TEST" is found in "web-test" at 4, 4 characters
        // long.
        Assert.Equal((4, 4), ConnectionTree.MatchRange("web-test", "TEST"));
        Assert.Null(ConnectionTree.MatchRange("Db01", "web"));
        Assert.Empty(ConnectionTree.Search(t.Items, "   "));
        // Only connections are searched, so a query that matches just a folder's name finds
        // nothing.
        Assert.Empty(ConnectionTree.Search(t.Items, "Lab"));
    }

    [Fact]
    public void PathAndAllConnectionsWalkTheTree()
    {
        var t = Tree();
        // The path runs from the outermost folder down to the item itself. An unknown id gives an
        // empty path.
        Assert.Equal([t.Servers, t.Lab, t.Deep], ConnectionTree.Path(t.Items, t.Deep.Id));
        Assert.Equal([t.Root], ConnectionTree.Path(t.Items, t.Root.Id));
        Assert.Empty(ConnectionTree.Path(t.Items, Guid.NewGuid()));
        // Connections are listed depth-first in tree order, with folders left out.
        Assert.Equal([t.Web, t.Db, t.Deep, t.Root], ConnectionTree.AllConnections(t.Items));
        Assert.Equal([t.Deep], ConnectionTree.AllConnections([t.Lab]));
    }

    [Fact]
    public void DropLandsBeforeAfterOrIntoAndNeverInsideWhatIsDragged()
    {
        var t = Tree();
        // Db01 is child 1 of Servers. A drop at 0.4 of its height lands before it at index 1, and
        // at 0.6 after it at index 2. Router sits at the top level, so its parent is null.
        Assert.Equal((t.Servers.Id, 1, DropKind.Before), DropTarget.Compute(t.Items, t.Db.Id, 0.4, false));
        Assert.Equal((t.Servers.Id, 2, DropKind.After), DropTarget.Compute(t.Items, t.Db.Id, 0.6, false));
        Assert.Equal(((Guid?)null, 1, DropKind.Before), DropTarget.Compute(t.Items, t.Root.Id, 0.1, false));
        // A folder: top quarter before, middle into (at its end), bottom quarter after.
        Assert.Equal((t.Servers.Id, 2, DropKind.Before), DropTarget.Compute(t.Items, t.Lab.Id, 0.2, false));
        Assert.Equal((t.Lab.Id, 1, DropKind.Into), DropTarget.Compute(t.Items, t.Lab.Id, 0.5, false));
        Assert.Equal((t.Servers.Id, 3, DropKind.After), DropTarget.Compute(t.Items, t.Lab.Id, 0.9, false));
        // Below an open folder showing children the run becomes its first child.
        Assert.Equal((t.Lab.Id, 0, DropKind.After), DropTarget.Compute(t.Items, t.Lab.Id, 0.9, true));

        // A drop is refused onto anything dragged or inside it. Deep lies under Servers, so
        // dragging Servers together with Router onto Deep fails.
        Assert.True(DropTarget.Allowed(t.Items, [t.Lab.Id], t.Web.Id));
        Assert.True(DropTarget.Allowed(t.Items, [t.Web.Id], t.Lab.Id));
        Assert.False(DropTarget.Allowed(t.Items, [t.Lab.Id], t.Lab.Id));
        Assert.False(DropTarget.Allowed(t.Items, [t.Root.Id, t.Servers.Id], t.Deep.Id));
    }

    [Fact]
    public void BulkViewShowsEqualValuesAndMarksDifferentOnesMixed()
    {
        var t = Tree();
        t.Web.Username = t.Db.Username = "admin";
        t.Web.Domain = "CORP";
        t.Web.Panel = t.Db.Panel = "P1";

        // A selected folder takes no part; its unselected children are not pulled in.
        Assert.Equal([t.Web, t.Db], BulkEdit.Connections(t.Items, [t.Db.Id, t.Lab.Id, t.Web.Id]));
        // Lab is ignored here too. Both usernames are "admin" and not mixed. The domain is set on
        // Web01 only, so it is mixed with no value. Protocol and port differ between the RDP and
        // SSH connections.
        var view = BulkEdit.View(t.Items, [t.Web.Id, t.Db.Id, t.Lab.Id]);
        Assert.Equal(new BulkValue<string>("admin", false), view.Username);
        Assert.Equal(new BulkValue<string>(null, true), view.Domain);
        Assert.Equal("P1", view.Panel.Value);
        Assert.True(view.Port.Mixed);
        Assert.True(view.Proto.Mixed);
        // Db01 and Router are both SSH, so the protocol is not mixed.
        Assert.Equal(new BulkValue<ConnectionProtocol>(ConnectionProtocol.SSH, false), BulkEdit.View(t.Items, [t.Db.Id, t.Root.Id]).Proto);
    }

    [Fact]
    public void QuickConnectReadsEachFormAndRemembersRecentFirst()
    {
        // The trimmed text becomes the name, the part before "@" becomes the user, and the part
        // after the colon becomes the port.
        var ssh = QuickConnect.Connection(" alice@srv.example:2222 ", ConnectionProtocol.SSH)!;
        Assert.Equal(("alice@srv.example:2222", "alice", "srv.example", 2222, ConnectionProtocol.SSH),
            (ssh.Name, ssh.Username, ssh.Host, ssh.Port, ssh.Proto));
        var rdp = QuickConnect.Connection("server1", ConnectionProtocol.RDP)!;
        // Without a port each protocol gets its default: 3389 for RDP, 5900 for VNC and 22 for
        // SSH.
        Assert.Equal(("", "server1", 3389), (rdp.Username, rdp.Host, rdp.Port));
        Assert.Equal(5901, QuickConnect.Connection("10.0.0.5:5901", ConnectionProtocol.VNC)!.Port);
        Assert.Equal(5900, QuickConnect.Connection("10.0.0.5", ConnectionProtocol.VNC)!.Port);
        Assert.Equal(22, QuickConnect.Connection("bob@host", ConnectionProtocol.SSH)!.Port);
        // Each of these is refused: empty input, a missing or zero port, a port over 65535, a
        // non-digit port, an empty user or host, an inner space and a leading dash.
        foreach (var bad in new[] { "", "  ", "host:", "host:0", "host:70000", "host:22x", "@host", "bob@", ":22", "a b", "-oProxyCommand=x" })
            Assert.Null(QuickConnect.Connection(bad, ConnectionProtocol.SSH));

        // Remember moves an existing entry to the front without duplicating it, then cuts the list
        // to the limit. With a limit of 2, "RDP d" and "SSH b" stay.
        var history = QuickConnect.Remember("SSH b", ["RDP a", "SSH b", "VNC c"], 10);
        Assert.Equal(["SSH b", "RDP a", "VNC c"], history);
        Assert.Equal(["RDP d", "SSH b"], QuickConnect.Remember("RDP d", history, 2));
    }

    [Fact]
    public void ValidationNamesWhatStopsASession()
    {
        Assert.Null(ConnectionValidation.Error(new ConnectionItem("ok", ConnectionProtocol.SSH) { Host = "h" }));
        // A blank host, the Telnet protocol and a jump host starting with a dash each produce an
        // error.
        Assert.NotNull(ConnectionValidation.Error(new ConnectionItem("no host", ConnectionProtocol.RDP) { Host = " " }));
        Assert.NotNull(ConnectionValidation.Error(new ConnectionItem("telnet", ConnectionProtocol.Telnet) { Host = "h" }));
        Assert.NotNull(ConnectionValidation.Error(new ConnectionItem("jump", ConnectionProtocol.SSH) { Host = "h", Ssh = new() { JumpHost = "-oProxy" } }));
        Assert.Equal("Ops Team", PanelName.Normalize("  Ops \t Team "));
    }

    [Fact]
    public void RdpPlanSizesTheDesktop()
    {
        var item = new ConnectionItem("r", ConnectionProtocol.RDP) { Host = "h" };
        var creds = new ResolvedCredentials("u", "d", "p");

        item.Rdp.Resolution = RdpResolution.R1280;
        // A fixed resolution ignores the pane: 1280 by 1024 is asked even for an 800 by 600 pane,
        // with no smart sizing or resizing.
        var plan = RdpPlan.From(item, creds, 800, 600, 1.5);
        Assert.Equal((1280, 1024, false, false), (plan.Width, plan.Height, plan.SmartSizing, plan.Resizable));

        // A fitted pane on a 150 % display without High DPI: asked at the unscaled size, stretched back.
        item.Rdp.Resolution = RdpResolution.Fit;
        // Without High DPI the 150 % pane is divided by 1.5: 1501 gives 1000 and 900 gives 600.
        // The desktop scale stays 100 and smart sizing stretches the image back.
        plan = RdpPlan.From(item, creds, 1501, 900, 1.5);
        Assert.Equal((1000, 600, true, true, 100u), (plan.Width, plan.Height, plan.SmartSizing, plan.Resizable, plan.DesktopScaleFactor));
        item.Rdp.HighDpi = true;
        // With High DPI the pane size itself is asked, 1501 coming out as 1500. The desktop scale
        // becomes 150 and the device scale 140, with no stretching.
        plan = RdpPlan.From(item, creds, 1501, 900, 1.5);
        Assert.Equal((1500, 900, false, 150u, 140u), (plan.Width, plan.Height, plan.SmartSizing, plan.DesktopScaleFactor, plan.DeviceScaleFactor));

        item.Rdp.Resolution = RdpResolution.SmartSize;
        plan = RdpPlan.From(item, creds, 1024, 700, 1.0);
        // SmartSize asks for the pane's size and stretches, but is neither resizable nor full
        // screen.
        Assert.Equal((1024, 700, true, false, false), (plan.Width, plan.Height, plan.SmartSizing, plan.Resizable, plan.FullScreen));
        item.Rdp.Resolution = RdpResolution.Fullscreen;
        Assert.True(RdpPlan.From(item, creds, 1024, 700, 1.0).FullScreen);

        // What a disconnect means for the tab: the user's own end closes it, a takeover says so.
        Assert.Equal((true, true, false), (RdpDisconnect.EndedByUser(1, 0), RdpDisconnect.EndedByUser(3, 12), RdpDisconnect.EndedByUser(264, 0)));
        Assert.Equal((true, false), (RdpDisconnect.TakenOver(5), RdpDisconnect.TakenOver(3)));
        // Describe trims the given text. When the text is blank it falls back to the formatted
        // string with the code.
        Assert.Equal(("Lost", string.Format(Strings.RdpReasonCode, 7)), (RdpDisconnect.Describe(7, " Lost "), RdpDisconnect.Describe(7, " ")));
    }
}
