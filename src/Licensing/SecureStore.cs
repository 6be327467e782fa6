using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;

namespace ImportMediaPro.Licensing;

/// <summary>
/// A single JSON document per record, encrypted with DPAPI under a fixed entropy string.
///
/// The license record and the trial clock both go through here. DPAPI CurrentUser means a copied
/// file does not decrypt on another account or another machine (per-Windows-user, not per-PC).
///
/// Reads never throw: a missing, truncated or foreign file comes back as null so the caller can
/// treat it as "no record".
/// </summary>
public static class SecureStore
{
    // Fixed entropy so this app's files do not decrypt under some *other* program's key.
    // It is not a secret and is not meant to be.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ImportMediaPro.v1");

    /// <summary>
    /// Where the files live. An environment variable can point it at a scratch folder so tests
    /// never touch the real user's trial or license.
    /// </summary>
    public static string Folder =>
        Environment.GetEnvironmentVariable("IMPORTMEDIAPRO_DATA") is { Length: > 0 } o
            ? o
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                           "ImportMediaPro", "license");

    /// <summary>
    /// When empty, TrialClock uses the plain registry key name without the " (dev)" suffix.
    /// </summary>
    public const string DevSuffix = "";

    /// <summary>Returns null when the file is missing or unreadable.</summary>
    public static T? Read<T>(string name) where T : class
    {
        try
        {
            var path = Path.Combine(Folder, name);
            if (!File.Exists(path)) return null;
            // Unprotect fails for a file written by another Windows user or machine; the catch
            // turns that into null.
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<T>(plain);
        }
        catch { return null; }
    }

    public static void Write<T>(string name, T value)
    {
        // Unlike Read, Write and Protect let exceptions escape; callers that must not fail wrap
        // them.
        Directory.CreateDirectory(Folder);
        var data = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(value), Entropy, DataProtectionScope.CurrentUser);
        // The file is overwritten in place; a crash mid-write leaves a truncated file that later
        // reads back as null.
        File.WriteAllBytes(Path.Combine(Folder, name), data);
    }

    public static void Delete(string name)
    {
        // Deleting a missing file is not an error, and any other failure is ignored as well.
        try { File.Delete(Path.Combine(Folder, name)); } catch { }
    }

    /// <summary>Same encryption as Write.</summary>
    public static byte[] Protect(string text)
    {
        return ProtectedData.Protect(Encoding.UTF8.GetBytes(text), Entropy, DataProtectionScope.CurrentUser);
    }

    /// <summary>Same decryption as Read; returns null on any failure.</summary>
    public static string? Unprotect(byte[]? data)
    {
        if (data is null) return null;
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser));
        }
        catch { return null; }
    }
}
