using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using MRemoteWin;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace MRemoteWin.Core;

/// <summary>Why an mRemoteNG file could not be imported.</summary>
public enum ConfConsImportErrorKind
{
    /// <summary>The file is protected by a password and none was given.</summary>
    MissingPassword,
    /// <summary>The given password does not open the file.</summary>
    WrongPassword,
    /// <summary>The file could not be read from disk.</summary>
    Unreadable,
    /// <summary>The file is not an mRemoteNG connection file.</summary>
    NotConnections,
    /// <summary>The file is encrypted other than with AES-GCM.</summary>
    UnsupportedEncryption,
}

/// <summary>An import that could not go ahead; the message is in the user's language.</summary>
public sealed class ConfConsImportException(ConfConsImportErrorKind kind, string message, Exception? inner = null)
    : Exception(message, inner)
{
    public ConfConsImportErrorKind Kind { get; } = kind;
}

/// <summary>A value of an mRemoteNG file that does not decrypt although the file's password was right.</summary>
public sealed class MRNGCryptoException(Exception? inner = null) : Exception(Strings.ConfConsDecryptFailed, inner);

/// <summary>What an mRemoteNG file held: its tree, the passwords by item id, and what was left out.</summary>
public sealed record ConfConsImportResult(
    IReadOnlyList<ConnectionItem> Items,
    IReadOnlyDictionary<Guid, string> Passwords,
    IReadOnlyList<string> Skipped)
{
    /// <summary>How many connections (not folders) were taken.</summary>
    public int ConnectionCount => ConnectionTree.AllConnections(Items).Count;
}

/// <summary>Reads mRemoteNG's confCons.xml: folders, connections, credentials and their inheritance,
/// with encrypted passwords or a wholly encrypted file.</summary>
public sealed class ConfConsImporter
{
    /// <summary>The password mRemoteNG encrypts with when the user set none.</summary>
    private const string DefaultPassword = "mR3m";
    /// <summary>
    /// Bytes: 16 salt, 16 nonce, 16 tag (128 bits); key 32 bytes (256 bits). A value shorter than
    /// 48 bytes cannot be whole.
    /// </summary>
    private const int SaltLength = 16, NonceLength = 16, TagBits = 128, KeyBits = 256;

    /// <summary>Reads the file; throws <see cref="ConfConsImportException"/> when it cannot be taken, and
    /// <see cref="MRNGCryptoException"/> when a value will not decrypt under the file's password.</summary>
    public ConfConsImportResult ImportFile(string path, string? password)
    {
        XDocument document;
        try
        {
            // A document that loads always has a root element; an empty file throws XmlException
            // instead.
            document = XDocument.Load(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new ConfConsImportException(ConfConsImportErrorKind.Unreadable, string.Format(Strings.ConfConsUnreadable, ex.Message), ex);
        }
        catch (XmlException ex)
        {
            throw NotConnections(ex);
        }

        var root = document.Root!;
        // LocalName, so a namespace on the root does not matter.
        if (root.Name.LocalName != "Connections") throw NotConnections(null);

        // Missing attributes mean AES-GCM, the only scheme read. Anything else is refused before
        // any password is tried.
        var engine = Text(root, "EncryptionEngine", "AES");
        var mode = Text(root, "BlockCipherMode", "GCM");
        if (!engine.Equals("AES", StringComparison.OrdinalIgnoreCase) || !mode.Equals("GCM", StringComparison.OrdinalIgnoreCase))
            throw new ConfConsImportException(ConfConsImportErrorKind.UnsupportedEncryption,
                string.Format(Strings.ConfConsUnsupportedEncryption, $"{engine}-{mode}"));
        // Missing, zero, signed, spaced or overflowing counts fall back to 1000: NumberStyles.None
        // rejects "-5" and " 5".
        var iterations = int.TryParse(Text(root, "KdfIterations", ""), NumberStyles.None, CultureInfo.InvariantCulture, out var n) && n > 0 ? n : 1000;
        // The password is settled before any node is read, so a missing or wrong one stops the
        // whole import.
        var key = FilePassword(Text(root, "Protected", ""), password, iterations);

        var nodes = root.Elements().ToList();
        // Whole-file encryption: the root's text is one encrypted value holding the node list. It
        // is wrapped in Nodes because it can hold several top-level nodes.
        if (Flag(root, "FullFileEncryption"))
        {
            try
            {
                nodes = XElement.Parse($"<Nodes>{Decrypt(root.Value.Trim(), key, iterations)}</Nodes>").Elements().ToList();
            }
            catch (XmlException ex)
            {
                throw NotConnections(ex);
            }
        }

        var passwords = new Dictionary<Guid, string>();
        var skipped = new List<string>();
        // One id set for the whole tree: an id seen twice is taken only the first time, and a
        // later node keeps the id its new item was given.
        var items = Read(nodes, key, iterations, passwords, skipped, []);
        return new ConfConsImportResult(items, passwords, skipped);
    }

    private static List<ConnectionItem> Read(IEnumerable<XElement> nodes, string key, int iterations,
        Dictionary<Guid, string> passwords, List<string> skipped, HashSet<Guid> ids)
    {
        var items = new List<ConnectionItem>();
        foreach (var node in nodes.Where(e => e.Name.LocalName == "Node"))
        {
            var name = Text(node, "Name", "");
            var type = Text(node, "Type", "");
            ConnectionItem item;
            if (type.Equals("Container", StringComparison.OrdinalIgnoreCase))
            {
                item = ConnectionItem.Folder(name);
            }
            else if (type.Equals("Connection", StringComparison.OrdinalIgnoreCase))
            {
                var protocol = Text(node, "Protocol", "RDP");
                if (ConnectionProtocols.FromWire(protocol) is not { } proto)
                {
                    skipped.Add(string.Format(Strings.ConfConsSkippedProtocol, name, protocol));
                    // The node is left out with a line for the user.
                    continue;
                }
                item = new ConnectionItem(name, proto)
                {
                    Host = Text(node, "Hostname", ""),
                    ExtApp = ConnectionProtocols.IsExternalApp(proto) && Text(node, "ExtApp", "") is { Length: > 0 } app ? app : null,
                };
                // A port is taken only as plain digits from 1 to 65535; otherwise the item keeps
                // the port it already has.
                if (int.TryParse(Text(node, "Port", ""), NumberStyles.None, CultureInfo.InvariantCulture, out var port) && port is > 0 and < 65536)
                    item.Port = port;
            }
            else
            {
                skipped.Add(string.Format(Strings.ConfConsSkippedType, name, type));
                // The node and anything under it are left out, with a line for the user.
                continue;
            }

            // mRemoteNG's node ids are kept, so a later password import finds the same connections.
            if (Guid.TryParse(Text(node, "Id", ""), out var id) && ids.Add(id)) item.Id = id;
            else ids.Add(item.Id);
            item.Username = Text(node, "Username", "");
            item.Domain = Text(node, "Domain", "");
            item.Panel = PanelName.Normalize(Text(node, "Panel", ""));
            item.DescriptionText = Text(node, "Descr", "");
            item.InheritUsername = Flag(node, "InheritUsername");
            item.InheritDomain = Flag(node, "InheritDomain");
            item.InheritPassword = Flag(node, "InheritPassword");
            // Keyed by item.Id, so this must come after the id is settled above. An empty value or
            // an empty plain text stores nothing. A value that will not decrypt throws and ends
            // the import.
            if (Text(node, "Password", "") is { Length: > 0 } sealedPassword
                && Decrypt(sealedPassword, key, iterations) is { Length: > 0 } plain)
                passwords[item.Id] = plain;

            // Only folders are read deeper; elements under a connection node are ignored.
            if (item.IsFolder) item.Children!.AddRange(Read(node.Elements(), key, iterations, passwords, skipped, ids));
            items.Add(item);
        }
        return items;
    }

    /// <summary>The password the file's values are encrypted under: the default one when the file is
    /// not protected, else the given one once it has opened the Protected marker.</summary>
    private static string FilePassword(string marker, string? password, int iterations)
    {
        // No marker, or a marker that opens under the default password to "ThisIsNotProtected",
        // means the default password; a given password is then ignored.
        if (marker.Length == 0 || Opens(marker, DefaultPassword, iterations) == "ThisIsNotProtected") return DefaultPassword;
        if (string.IsNullOrEmpty(password))
            throw new ConfConsImportException(ConfConsImportErrorKind.MissingPassword, Strings.ConfConsMissingPassword);
        // The marker only has to decrypt, which means its tag checks out; its plain text is not
        // compared.
        if (Opens(marker, password, iterations) is null)
            throw new ConfConsImportException(ConfConsImportErrorKind.WrongPassword, Strings.ConfConsWrongPassword);
        return password;
    }

    private static string? Opens(string value, string password, int iterations)
    {
        try
        {
            return Decrypt(value, password, iterations);
        }
        catch (MRNGCryptoException)
        {
            return null;
        }
    }

    /// <summary>Base64 of salt(16) + nonce(16) + AES-256-GCM ciphertext and tag; the key is
    /// PBKDF2-HMAC-SHA1 of the password over the salt, and the salt is the associated data.</summary>
    private static string Decrypt(string value, string password, int iterations)
    {
        try
        {
            var data = Convert.FromBase64String(value);
            // Too short to hold salt, nonce and tag, so it fails like any bad value.
            if (data.Length < SaltLength + NonceLength + TagBits / 8) throw new InvalidCipherTextException("too short");
            var salt = data[..SaltLength];
            var generator = new Pkcs5S2ParametersGenerator();
            generator.Init(PbeParametersGenerator.Pkcs5PasswordToBytes(password.ToCharArray()), salt, iterations);
            var key = (KeyParameter)generator.GenerateDerivedMacParameters(KeyBits);
            var cipher = new GcmBlockCipher(new AesEngine());
            // false means decrypt. The salt is also the associated data, so a value paired with
            // another salt fails the tag.
            cipher.Init(false, new AeadParameters(key, TagBits, data[SaltLength..(SaltLength + NonceLength)], salt));
            var sealedBytes = data[(SaltLength + NonceLength)..];
            var plain = new byte[cipher.GetOutputSize(sealedBytes.Length)];
            var length = cipher.ProcessBytes(sealedBytes, 0, sealedBytes.Length, plain, 0);
            // DoFinal checks the tag. A wrong password or a changed value throws
            // InvalidCipherTextException here, which becomes MRNGCryptoException.
            length += cipher.DoFinal(plain, length);
            return Encoding.UTF8.GetString(plain, 0, length);
        }
        catch (Exception ex) when (ex is FormatException or InvalidCipherTextException)
        {
            throw new MRNGCryptoException(ex);
        }
    }

    private static ConfConsImportException NotConnections(Exception? inner) =>
        new(ConfConsImportErrorKind.NotConnections, Strings.ConfConsNotConnections, inner);

    /// <summary>
    /// A missing attribute gives the fallback; a present but empty one gives "".
    /// </summary>
    private static string Text(XElement element, string name, string fallback) => element.Attribute(name)?.Value ?? fallback;

    /// <summary>
    /// Only "true" in any case is set; a missing attribute or any other text is false.
    /// </summary>
    private static bool Flag(XElement element, string name) =>
        string.Equals(element.Attribute(name)?.Value, "true", StringComparison.OrdinalIgnoreCase);
}
