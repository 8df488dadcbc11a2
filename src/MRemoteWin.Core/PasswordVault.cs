using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MRemoteWin;

namespace MRemoteWin.Core;

/// <summary>How the master-password dialog is worded and what it does on submit.</summary>
public enum VaultPromptMode { Create, Unlock, Change }

/// <summary>Why the vault would not open.</summary>
public enum VaultError
{
    /// <summary>The master password (or remembered key) does not open this file.</summary>
    WrongMaterial,
    /// <summary>The file cannot be read as a vault.</summary>
    Corrupt,
}

/// <summary>The vault would not open; <see cref="Error"/> says why.</summary>
public sealed class PasswordVaultException(VaultError error, string message, Exception? inner = null)
    : Exception(message, inner)
{
    public VaultError Error { get; } = error;
}

/// <summary>Where the remember switch keeps the derived vault key between runs.</summary>
public interface IVaultKeyStore
{
    /// <summary>The remembered key, or null when none is kept (or it cannot be read).</summary>
    byte[]? Load();
    /// <summary>Keeps the key; null forgets it.</summary>
    void Save(byte[]? key);
}

/// <summary>A key store that forgets on exit: the test store's, so it never touches the real one.</summary>
public sealed class MemoryVaultKeyStore : IVaultKeyStore
{
    /// <summary>
    /// Load and Save both copy the key, so a caller that zeroes its own array cannot wipe the kept
    /// key.
    /// </summary>
    private byte[]? _key;

    public byte[]? Load() => _key?.Clone() as byte[];
    public void Save(byte[]? key) => _key = key?.Clone() as byte[];
}

/// <summary>
/// The password vault: one file holding the passwords by connection id, sealed with AES-GCM
/// under a key derived from the master password (PBKDF2-SHA256, random salt kept in the file).
/// <para>Life cycle: <see cref="Create"/> a new empty vault, or <see cref="Open(string)"/> /
/// <see cref="Open(byte[])"/> an existing one; each leaves it open with <see cref="Passwords"/>
/// filled, and the password forms return the derived key to remember. Edit <see cref="Passwords"/>, then
/// <see cref="Save"/>. <see cref="ChangeMasterPassword"/> re-seals under a new salt and key.
/// <see cref="Close"/> forgets key and passwords (the file stays).</para>
/// <para>Opening throws <see cref="PasswordVaultException"/>: <see cref="VaultError.WrongMaterial"/>
/// when the password or key does not fit, <see cref="VaultError.Corrupt"/> when the file is not a vault;
/// IO errors pass through as they are.</para>
/// File layout: "MRWV", version 1, salt (16), nonce (12), tag (16), ciphertext of a JSON object
/// { "connection id": "password" }; magic, version and salt are bound in as associated data.
/// </summary>
public sealed class PasswordVault(string path)
{
    private static readonly byte[] Magic = "MRWV"u8.ToArray();
    private const byte Version = 1;
    private const int SaltSize = 16, NonceSize = 12, TagSize = 16, KeySize = 32;
    /// <summary>
    /// The header is 4 + 1 + 16 = 21 bytes. The nonce sits at 21–32, the tag at 33–48 and the
    /// ciphertext from byte 49, so the smallest vault file is 49 bytes.
    /// </summary>
    private const int HeaderSize = 4 + 1 + SaltSize;
    /// <summary>PBKDF2 rounds: the OWASP figure for PBKDF2-HMAC-SHA256.</summary>
    private const int Iterations = 600_000;

    /// <summary>
    /// A null key means closed; IsOpen and the guards in Save and ChangeMasterPassword go by it.
    /// </summary>
    private byte[]? _key;
    private byte[] _salt = [];

    /// <summary>The vault file.</summary>
    public string Path { get; } = path;

    /// <summary>Whether the vault file is there (open or not).</summary>
    public bool Exists => File.Exists(Path);

    /// <summary>Whether the vault has been created or opened and not closed since.</summary>
    public bool IsOpen => _key is not null;

    /// <summary>The passwords by connection id while open; empty when closed.</summary>
    public Dictionary<Guid, string> Passwords { get; private set; } = [];

    /// <summary>Starts a new empty vault under the master password and writes it (replacing any file
    /// there: callers move an old one aside first). Returns the derived key to remember.</summary>
    public byte[] Create(string masterPassword)
    {
        _salt = RandomNumberGenerator.GetBytes(SaltSize);
        _key = DeriveKey(masterPassword, _salt);
        Passwords = [];
        // Writes the empty dictionary, so a newly created vault is already a valid file.
        Save();
        // A copy, because Close zeroes the vault's own array.
        return (byte[])_key.Clone();
    }

    /// <summary>Opens the vault with the master password. Returns the derived key to remember.</summary>
    public byte[] Open(string masterPassword)
    {
        var bytes = File.ReadAllBytes(Path);
        // ReadSalt checks the header first, so a file that is not a vault fails before the 600,000
        // PBKDF2 rounds are spent.
        var key = DeriveKey(masterPassword, ReadSalt(bytes));
        // Unseal changes no state until decryption and parsing have both succeeded, so a failed
        // open leaves an already open vault as it was.
        Unseal(bytes, key);
        return (byte[])key.Clone();
    }

    /// <summary>Opens the vault with a remembered key.</summary>
    public void Open(byte[] key) => Unseal(File.ReadAllBytes(Path), (byte[])key.Clone());

    /// <summary>Writes the passwords under the current key (a fresh nonce each time).</summary>
    public void Save()
    {
        if (_key is null) throw new InvalidOperationException("The vault is not open.");
        var plain = JsonSerializer.SerializeToUtf8Bytes(Passwords);
        // The ciphertext is as long as the plaintext under GCM; for example, 100 bytes of JSON
        // make a 149-byte file.
        var bytes = new byte[HeaderSize + NonceSize + TagSize + plain.Length];
        Magic.CopyTo(bytes, 0);
        bytes[4] = Version;
        _salt.CopyTo(bytes, 5);
        var nonce = bytes.AsSpan(HeaderSize, NonceSize);
        // GCM must never see the same nonce twice under one key, so every write draws a new one.
        RandomNumberGenerator.Fill(nonce);
        // The first 21 bytes are the associated data, so altering magic, version or salt makes the
        // tag fail on the next open.
        using (var aes = new AesGcm(_key, TagSize))
            aes.Encrypt(nonce, plain, bytes.AsSpan(HeaderSize + NonceSize + TagSize),
                bytes.AsSpan(HeaderSize + NonceSize, TagSize), bytes.AsSpan(0, HeaderSize));
        CryptographicOperations.ZeroMemory(plain);
        AtomicFile.Write(Path, bytes);
    }

    /// <summary>Re-seals the open vault under a new master password (new salt, new key), keeping
    /// the passwords. Returns the new key to remember.</summary>
    public byte[] ChangeMasterPassword(string newMasterPassword)
    {
        if (_key is null) throw new InvalidOperationException("The vault is not open.");
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var key = DeriveKey(newMasterPassword, salt);
        // Save seals with _salt and _key, so the new pair must be in place before it runs.
        var (oldSalt, oldKey) = (_salt, _key);
        (_salt, _key) = (salt, key);
        try { Save(); }
        catch { (_salt, _key) = (oldSalt, oldKey); throw; }
        // The old key is zeroed only after the file under the new key has been written.
        CryptographicOperations.ZeroMemory(oldKey);
        return (byte[])key.Clone();
    }

    /// <summary>Forgets the key and the passwords; the file is left as it is.</summary>
    public void Close()
    {
        // Keys handed out were copies, so zeroing here leaves the callers' arrays untouched.
        if (_key is not null) CryptographicOperations.ZeroMemory(_key);
        _key = null;
        _salt = [];
        Passwords = [];
    }

    /// <summary>
    /// The password is hashed as UTF-8, and the 32-byte output is an AES-256 key.
    /// </summary>
    private static byte[] DeriveKey(string masterPassword, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(masterPassword), salt, Iterations,
            HashAlgorithmName.SHA256, KeySize);

    private static byte[] ReadSalt(byte[] bytes)
    {
        if (bytes.Length < HeaderSize + NonceSize + TagSize || !bytes.AsSpan(0, 4).SequenceEqual(Magic)
            || bytes[4] != Version)
            throw new PasswordVaultException(VaultError.Corrupt, Strings.VaultCorrupt);
        // Slicing an array copies it, so the salt is independent of the file buffer.
        return bytes[5..HeaderSize];
    }

    private void Unseal(byte[] bytes, byte[] key)
    {
        var salt = ReadSalt(bytes);
        // AesGcm also accepts 16- and 24-byte keys, so this check is what limits keys to 32 bytes.
        // Any other length counts as the wrong key.
        if (key.Length != KeySize) throw new PasswordVaultException(VaultError.WrongMaterial, Strings.VaultWrongPassword);
        // The plaintext buffer is sized to the ciphertext, which is everything after byte 49.
        var plain = new byte[bytes.Length - HeaderSize - NonceSize - TagSize];
        try
        {
            using var aes = new AesGcm(key, TagSize);
            aes.Decrypt(bytes.AsSpan(HeaderSize, NonceSize), bytes.AsSpan(HeaderSize + NonceSize + TagSize),
                bytes.AsSpan(HeaderSize + NonceSize, TagSize), plain, bytes.AsSpan(0, HeaderSize));
        }
        catch (AuthenticationTagMismatchException e)
        {
            // A wrong key and a damaged ciphertext look the same to GCM; the header was fine,
            // so the likelier cause (and the one the user can fix) is the password.
            throw new PasswordVaultException(VaultError.WrongMaterial, Strings.VaultWrongPassword, e);
        }
        Dictionary<Guid, string> passwords;
        // A JSON null gives null, which is read as an empty vault.
        try { passwords = JsonSerializer.Deserialize<Dictionary<Guid, string>>(plain) ?? []; }
        catch (JsonException e) { throw new PasswordVaultException(VaultError.Corrupt, Strings.VaultCorrupt, e); }
        finally { CryptographicOperations.ZeroMemory(plain); }
        // The key here is always a new array, either derived or copied, so Close zeroing the old
        // key cannot wipe it.
        Close();
        (_salt, _key, Passwords) = (salt, key, passwords);
    }
}
