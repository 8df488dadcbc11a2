using MRemoteWin.Core;

namespace MRemoteWin.Core.Tests;

public class ConnectionModelTests
{
    [Fact]
    public void BulkViewShowsEqualValuesAndMarksDifferentOnesMixed()
    {
        var folder = ConnectionItem.Folder("Lab");
        var a = new ConnectionItem("a", ConnectionProtocol.RDP) { Username = "admin", Domain = "CORP", Panel = "P1" };
        var b = new ConnectionItem("b", ConnectionProtocol.SSH) { Username = "admin", Domain = "HOME", Panel = "P1" };
        var c = new ConnectionItem("c", ConnectionProtocol.RDP) { Username = "other" };
        folder.Children!.AddRange([a, b]);
        ConnectionItem[] items = [folder, c];

        // A selected folder takes no part; its unselected children are not pulled in.
        Assert.Equal([a, b], BulkEdit.Connections(items, [b.Id, folder.Id, a.Id]));
        var view = BulkEdit.View(items, [a.Id, b.Id, folder.Id]);
        Assert.Equal(new BulkValue<string>("admin", false), view.Username);
        Assert.True(view.Domain.Mixed);
        Assert.Null(view.Domain.Value);
        Assert.Equal("P1", view.Panel.Value);
        Assert.True(view.Port.Mixed);
        Assert.True(view.Proto.Mixed);
        Assert.Equal(new BulkValue<int>(3389, false), BulkEdit.View(items, [a.Id, c.Id]).Port);
    }
}
