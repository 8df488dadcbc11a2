/*
 * Tests the importer for the XML connection file format. Seal produces encrypted values in the
 * layout the importer reads. Write and Node assemble files in a per-instance temporary directory.
 * The tests cover plain parsing, per-value and whole-file decryption, and password errors. They
 * also check how the store takes an import in as a folder and refreshes saved passwords from one.
 */
using System.Security.Cryptography;
using System.Text;
using MRemoteWin.Core;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace MRemoteWin.Core.Tests;

public class ConfConsImportTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own directory, which Dispose deletes. Write always overwrites
    /// the same confCons.xml inside it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("confcons-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>mRemoteNG's value encryption: Base64(salt + nonce + AES-256-GCM), key PBKDF2-HMAC-SHA1, salt as associated data.</summary>
    private static string Seal(string plain, string password, int iterations = 1000)
    {
        // Salt and nonce are 16 bytes each, so the Base64 payload is those 32 bytes followed by
        // the ciphertext and its tag.
        var salt = RandomNumberGenerator.GetBytes(16);
        var nonce = RandomNumberGenerator.GetBytes(16);
        var kdf = new Pkcs5S2ParametersGenerator();
        kdf.Init(Encoding.UTF8.GetBytes(password), salt, iterations);
        var gcm = new GcmBlockCipher(new AesEngine());
        // The derived key is 256 bits and the tag is 128 bits. Passing the salt as associated data
        // ties it to the ciphertext, so a changed salt fails authentication.
        gcm.Init(true, new AeadParameters((KeyParameter)kdf.GenerateDerivedMacParameters(256), 128, nonce, salt));
        var input = Encoding.UTF8.GetBytes(plain);
        var output = new byte[gcm.GetOutputSize(input.Length)];
        // ProcessBytes returns how many bytes it wrote. DoFinal writes the remainder and the tag
        // after that offset.
        gcm.DoFinal(output, gcm.ProcessBytes(input, 0, input.Length, output, 0));
        return Convert.ToBase64String([.. salt, .. nonce, .. output]);
    }

    private string Write(string attributes, string body)
    {
        var path = Path.Combine(_dir, "confCons.xml");
        File.WriteAllText(path, $"""
            <?xml version="1.0" encoding="utf-8"?>
            <mrng:Connections xmlns:mrng="http://mremoteng.org" Name="Connections" EncryptionEngine="AES" BlockCipherMode="GCM" ConfVersion="2.6" {attributes}>{body}</mrng:Connections>
            """);
        return path;
    }

    /// <summary>
    /// Hostname is the name plus ".lan", so "b" gets "b.lan". Later in this file that matches a
    /// connection whose host is "B.LAN", regardless of case.
    /// </summary>
    private static string Node(string name, string id, string password, string more = "") =>
        $"""<Node Name="{name}" Type="Connection" Id="{id}" Hostname="{name}.lan" Protocol="RDP" Port="3389" Username="" Domain="" Password="{password}" {more} />""";

    [Fact]
    public void PlainFileGivesNestedFoldersInheritanceProtocolsAndSkippedNodes()
    {
        var path = Write("", """
            <Node Name="Office" Type="Container" Id="6d9a1c52-0f43-4f0e-9d7a-1b2c3d4e5f60" Username="admin" Domain="CORP" Panel="General" Descr="HQ" Password="">
              <Node Name="Linux" Type="Container" Username="" InheritUsername="true" InheritDomain="True">
                <Node Name="web" Type="Connection" Hostname="10.0.0.8" Protocol="SSH2" Port="2222" InheritUsername="true" InheritPassword="true" Panel="  Ops   Team " />
                <Node Name="old" Type="Connection" Hostname="10.0.0.9" Protocol="Telnet" Port="" />
              </Node>
              <Node Name="tool" Type="Connection" Hostname="h" Protocol="IntApp" ExtApp="PuTTY" />
              <Node Name="citrix" Type="Connection" Hostname="c" Protocol="ICA" />
              <Node Name="odd" Type="Root" />
            </Node>
            <Node Name="desk" Type="Connection" Hostname="pc1" Protocol="VNC" Username="bob" />
            """);
        // A null password is enough here, because the file has no Protected marker and every
        // Password attribute is empty.
        var result = new ConfConsImporter().ImportFile(path, null);

        // The four connections are web, old, tool and desk. Empty Password attributes add nothing
        // to Passwords.
        Assert.Equal(4, result.ConnectionCount);
        Assert.Equal(2, result.Skipped.Count); // ICA has no counterpart, and a Root node is neither folder nor connection
        Assert.Empty(result.Passwords);

        var office = result.Items[0];
        Assert.Equal((true, "Office", "admin", "CORP", "General", "HQ"), (office.IsFolder, office.Name, office.Username, office.Domain, office.Panel, office.DescriptionText));
        Assert.Equal(Guid.Parse("6d9a1c52-0f43-4f0e-9d7a-1b2c3d4e5f60"), office.Id);
        var linux = office.Children![0];
        Assert.True(linux.IsFolder && linux.InheritUsername && linux.InheritDomain && !linux.InheritPassword);
        var web = linux.Children![0];
        // "SSH2" maps to SSH, the explicit port is kept, and the panel text is trimmed with its
        // inner spaces collapsed.
        Assert.Equal((ConnectionProtocol.SSH, "10.0.0.8", 2222, "Ops Team", true, false, true),
            (web.Proto, web.Host, web.Port, web.Panel, web.InheritUsername, web.InheritDomain, web.InheritPassword));
        // An empty Port falls back to the protocol's default, 23 for Telnet. Desk has no Port
        // attribute and gets 5900 for VNC.
        Assert.Equal((ConnectionProtocol.Telnet, 23), (linux.Children[1].Proto, linux.Children[1].Port));
        Assert.Equal((ConnectionProtocol.ExtApp, "PuTTY"), (office.Children[1].Proto, office.Children[1].ExtApp));
        Assert.Equal((ConnectionProtocol.VNC, 5900, "bob"), (result.Items[1].Proto, result.Items[1].Port, result.Items[1].Username));
    }

    [Fact]
    public void EncryptedValuesOpenUnderTheDefaultPasswordWithTheFilesIterations()
    {
        var id = Guid.NewGuid();
        // The values open with a null password because they were sealed under "mR3m". Both the
        // marker and the node value use the file's KdfIterations of 2000, and a key derived with
        // any other count would not open them.
        var path = Write($"""KdfIterations="2000" Protected="{Seal("ThisIsNotProtected", "mR3m", 2000)}" FullFileEncryption="false" """,
            Node("srv", id.ToString(), Seal("pässword", "mR3m", 2000)));
        var result = new ConfConsImporter().ImportFile(path, null);
        Assert.Equal("pässword", result.Passwords[id]);
    }

    [Fact]
    public void ProtectedFileAsksForItsPasswordAndRefusesValuesThatDoNotOpen()
    {
        var id = Guid.NewGuid();
        var path = Write($"""Protected="{Seal("ThisIsProtected", "s3cret")}" """, Node("srv", id.ToString(), Seal("pw1", "s3cret")));
        var importer = new ConfConsImporter();

        // Without a password a protected file fails as MissingPassword. A wrong one fails as
        // WrongPassword and carries a message. The right one yields the node's password.
        var missing = Assert.Throws<ConfConsImportException>(() => importer.ImportFile(path, null));
        Assert.Equal(ConfConsImportErrorKind.MissingPassword, missing.Kind);
        var wrong = Assert.Throws<ConfConsImportException>(() => importer.ImportFile(path, "guess"));
        Assert.Equal(ConfConsImportErrorKind.WrongPassword, wrong.Kind);
        Assert.False(string.IsNullOrWhiteSpace(wrong.Message));
        Assert.Equal("pw1", importer.ImportFile(path, "s3cret").Passwords[id]);

        // The password was right, but a value sealed under another one does not open.
        path = Write($"""Protected="{Seal("ThisIsProtected", "s3cret")}" """, Node("srv", id.ToString(), Seal("pw1", "other")));
        // The marker opens under s3cret but the node value does not. That surfaces as a crypto
        // exception, not as ConfConsImportException.
        Assert.Throws<MRNGCryptoException>(() => importer.ImportFile(path, "s3cret"));
        // Unfinished XML is reported as NotConnections.
        path = Write("", "<Node");
        Assert.Equal(ConfConsImportErrorKind.NotConnections, Assert.Throws<ConfConsImportException>(() => importer.ImportFile(path, null)).Kind);
    }

    [Fact]
    public void WholeFileEncryptionIsOpened()
    {
        var id = Guid.NewGuid();
        var inner = $"""<Node Name="Lab" Type="Container">{Node("srv", id.ToString(), Seal("pw", "k3y"))}</Node>""";
        // With FullFileEncryption the whole body between the root tags is one sealed value. The
        // nested node's own password is sealed again inside it.
        var path = Write($"""FullFileEncryption="true" Protected="{Seal("ThisIsProtected", "k3y")}" """, Seal(inner, "k3y"));
        var result = new ConfConsImporter().ImportFile(path, "k3y");
        Assert.Equal("srv", result.Items[0].Children![0].Name);
        Assert.Equal("pw", result.Passwords[id]);
    }

    [Fact]
    public void StoreTakesTheImportAsAFolderAndRefreshesPasswordsOfMatchingConnections()
    {
        // The action passed as the second argument is run at once.
        using var store = ConnectionStoreTests.NewStore(_dir, a => a());
        store.CreateVault("master", false);
        Guid a = Guid.NewGuid(), b = Guid.NewGuid();
        var path = Write("", Node("a", a.ToString(), Seal("pa", "mR3m")) + Node("b", b.ToString(), Seal("pb", "mR3m")));
        var result = new ConfConsImporter().ImportFile(path, null);

        // The new folder is named after the file name without its extension: "confCons.xml"
        // becomes "confCons".
        var folder = store.ImportConfCons(result, "confCons.xml");
        Assert.Equal("confCons", store.Item(folder)!.Name);
        Assert.Equal("pa", store.Password(a));
        // The same file again: the ids are taken, so the copies get new ones and their own passwords.
        var again = store.Item(store.ImportConfCons(result, "confCons.xml"))!;
        Assert.All(again.Children!, c => Assert.NotEqual(a, c.Id));
        Assert.Equal("pb", store.Password(again.Children![1].Id));

        // Passwords only: by id, else by name and host (the second copy of a, too).
        var byName = new ConnectionItem("b", ConnectionProtocol.RDP) { Host = "B.LAN" };
        store.Create(byName, null);
        // A known old password on a is set so the refresh visibly replaces it.
        store.SetPassword("old", a);
        path = Write("", Node("a", a.ToString(), Seal("new-a", "mR3m")) + Node("b", Guid.NewGuid().ToString(), Seal("new-b", "mR3m")));
        // Five passwords change. For a, its own id and the second copy match by name and host,
        // giving 2. The b node has a new id, so it matches by name and host: the first b, its copy
        // and byName ("B.LAN" against "b.lan"), giving 3.
        Assert.Equal(5, store.RefreshPasswords(new ConfConsImporter().ImportFile(path, null)));
        Assert.Equal(("new-a", "new-a", "new-b", "new-b"),
            (store.Password(a), store.Password(again.Children[0].Id), store.Password(byName.Id), store.Password(again.Children[1].Id)));
    }
}
