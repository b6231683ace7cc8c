/*
 * Protects local data on macOS with AES-256-GCM under a 32-byte key kept as a Keychain generic
 * password. Key looks the key up under a fixed service and account, creates and stores a random
 * one if none exists, and caches it in a static field under a lock. Transform writes and reads one
 * byte layout: format byte, nonce, tag, then ciphertext the same length as the plaintext.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace BriroRa.Desktop;

/// <summary>Local data protection on macOS: an AES-256-GCM key kept as a generic
/// password in the Keychain, created on first use.</summary>
static class MacKeychain
{
    const string Service = "RALDEZA PLAY";
    const string Account = "local-data-key";
    const string Security = "/System/Library/Frameworks/Security.framework/Security";
    const byte Format = 1;
    const int NonceSize = 12, TagSize = 16, KeySize = 32;
    /// <summary>
    /// The only Keychain status that leads to creating a new key; every other failure throws.
    /// </summary>
    const int ItemNotFound = -25300;
    static readonly object Gate = new();
    static byte[]? _key;

    [DllImport(Security)]
    static extern int SecKeychainFindGenericPassword(
        IntPtr keychains, uint serviceLength, byte[] service, uint accountLength, byte[] account,
        out uint passwordLength, out IntPtr password, IntPtr item);

    [DllImport(Security)]
    static extern int SecKeychainAddGenericPassword(
        IntPtr keychain, uint serviceLength, byte[] service, uint accountLength, byte[] account,
        uint passwordLength, byte[] password, IntPtr item);

    [DllImport(Security)]
    static extern int SecKeychainItemFreeContent(IntPtr attributes, IntPtr data);

    /// <summary>(format=1) · 12-byte nonce · 16-byte tag · ciphertext, AES-256-GCM.</summary>
    public static byte[] Transform(byte[] bytes, bool protect) => Transform(Key(), bytes, protect);

    /// <summary>The same format under another key (SessionStore's key file where there is no Keychain).</summary>
    internal static byte[] Transform(byte[] key, byte[] bytes, bool protect)
    {
        using var gcm = new AesGcm(key, TagSize);
        if (protect)
        {
            // Output is 29 bytes longer than the input: a 10-byte plaintext becomes 1 + 12 + 16 +
            // 10 = 39 bytes.
            var result = new byte[1 + NonceSize + TagSize + bytes.Length];
            result[0] = Format;
            var nonce = result.AsSpan(1, NonceSize);
            // A new random nonce for each call, so the same plaintext never gives the same output
            // under one key.
            RandomNumberGenerator.Fill(nonce);
            gcm.Encrypt(nonce, bytes, result.AsSpan(1 + NonceSize + TagSize), result.AsSpan(1 + NonceSize, TagSize));
            return result;
        }
        // Input shorter than the 29-byte header, or with another format byte, is refused before
        // decryption; a wrong key or altered bytes fail the tag check inside Decrypt.
        if (bytes.Length < 1 + NonceSize + TagSize || bytes[0] != Format)
            throw new CryptographicException("Unknown protected data.");
        var plain = new byte[bytes.Length - 1 - NonceSize - TagSize];
        gcm.Decrypt(bytes.AsSpan(1, NonceSize), bytes.AsSpan(1 + NonceSize + TagSize), bytes.AsSpan(1 + NonceSize, TagSize), plain);
        return plain;
    }

    static byte[] Key()
    {
        // The lock keeps two first callers from both missing the cache and each adding a key.
        lock (Gate)
        {
            if (_key is not null)
                return _key;
            var serviceBytes = Encoding.UTF8.GetBytes(Service);
            var accountBytes = Encoding.UTF8.GetBytes(Account);
            var status = SecKeychainFindGenericPassword(IntPtr.Zero,
                (uint)serviceBytes.Length, serviceBytes, (uint)accountBytes.Length, accountBytes,
                out var length, out var data, IntPtr.Zero);
            if (status == 0)
            {
                try
                {
                    // A stored item of any length other than 32 bytes throws rather than being
                    // truncated or padded.
                    if (length != KeySize)
                        throw new CryptographicException("Unexpected Keychain key.");
                    var key = new byte[KeySize];
                    Marshal.Copy(data, key, 0, KeySize);
                    return _key = key;
                }
                finally
                {
                    // Runs on the length-mismatch path too, so the buffer the Keychain returned is
                    // always released.
                    SecKeychainItemFreeContent(IntPtr.Zero, data);
                }
            }
            if (status != ItemNotFound)
                throw new CryptographicException($"Keychain read failed ({status}).");
            var fresh = RandomNumberGenerator.GetBytes(KeySize);
            status = SecKeychainAddGenericPassword(IntPtr.Zero,
                (uint)serviceBytes.Length, serviceBytes, (uint)accountBytes.Length, accountBytes,
                KeySize, fresh, IntPtr.Zero);
            if (status != 0)
                throw new CryptographicException($"Keychain write failed ({status}).");
            return _key = fresh;
        }
    }
}
