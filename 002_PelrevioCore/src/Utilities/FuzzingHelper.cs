using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Pelrevio.Core.Utilities;

public static class FuzzingHelper
{
    /// <summary>
    /// Derives a deterministic 256-bit AES key from the app identity and device info.
    /// Same app + same device = same key every time, no secure storage needed.
    /// </summary>
    private static byte[] GetFuzzingKey()
    {
        // Stripping ".autofill" makes a package name with that suffix derive the same key as the
        // name without it, so both can read each other's values.
        var package = AppInfo.PackageName.Replace(".autofill", "");
        // The salt comes from device manufacturer, model, platform and OS version string; a change
        // to any of them changes the key, and values fuzzed before then no longer defuzz.
        var deviceInfo = $"{DeviceInfo.Manufacturer}-{DeviceInfo.Model}-{DeviceInfo.Platform}-{DeviceInfo.VersionString}";
        var salt = Encoding.UTF8.GetBytes(deviceInfo);
        // Password, salt, iteration count and the 32-byte length together fix the key; altering
        // any one makes existing ciphertext unreadable.
        using var deriveBytes = new Rfc2898DeriveBytes(package, salt, 10000);
        return deriveBytes.GetBytes(32);
    }

    /// <summary>
    /// Encrypts a plaintext string using AES-256-CBC with a device-bound key.
    /// Returns a Base64 string with the IV prepended.
    /// </summary>
    public static string Fuzz(string? plainText)
    {
        // Null and empty input come back unchanged, and Defuzz passes them through the same way.
        if (string.IsNullOrEmpty(plainText)) return plainText!;

        var key = GetFuzzingKey();

        using var aes = Aes.Create();
        aes.Key = key;
        aes.GenerateIV();

        var iv = aes.IV;
        using var encryptor = aes.CreateEncryptor(aes.Key, iv);
        using var ms = new MemoryStream();
        // The IV is written unencrypted ahead of the ciphertext; Defuzz reads the first
        // BlockSize/8 bytes (16 for AES) back as the IV.
        ms.Write(iv, 0, iv.Length);
        using (var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
        {
            var plainBytes = Encoding.UTF8.GetBytes(plainText);
            cs.Write(plainBytes, 0, plainBytes.Length);
            cs.FlushFinalBlock();
        }

        return Convert.ToBase64String(ms.ToArray());
    }

    /// <summary>
    /// Decrypts a Base64 cipher string (with IV prepended) using AES-256-CBC.
    /// </summary>
    public static string Defuzz(string cipherText)
    {
        if (string.IsNullOrEmpty(cipherText)) return cipherText;

        var key = GetFuzzingKey();
        // Non-Base64 input throws FormatException, and decoded data shorter than one block fails
        // in Array.Copy.
        var fullCipher = Convert.FromBase64String(cipherText);

        using var aes = Aes.Create();
        aes.Key = key;

        int ivLength = aes.BlockSize / 8;
        var iv = new byte[ivLength];
        Array.Copy(fullCipher, 0, iv, 0, ivLength);
        aes.IV = iv;

        using var decryptor = aes.CreateDecryptor(aes.Key, aes.IV);
        using var ms = new MemoryStream(fullCipher, ivLength, fullCipher.Length - ivLength);
        using var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read);
        using var sr = new StreamReader(cs, Encoding.UTF8);
        return sr.ReadToEnd();
    }
}
