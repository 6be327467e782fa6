/*
 * Sums the bytes planned for each drive root and pairs each sum with that drive's free space, so
 * callers can flag drives that lack room. Size formats byte counts for display.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ImportMediaPro.Services;

// Who needs what, where — one entry per drive, the sum of what will land on it.
public static class SpaceCheck
{
    public sealed record DriveNeed(string Drive, long Needed, long Free)
    {
        /// <summary>
        /// For example, 10 GiB needed with 10.5 GiB free is not enough, because the 1 GiB margin
        /// makes 11 GiB required.
        /// </summary>
        public bool Enough => Free >= Needed + Margin;
    }

    public const long Margin = 1L << 30;   // 1 GiB of headroom

    /// <summary>drive → what will be written</summary>
    public static List<DriveNeed> Compute(IEnumerable<(string target, long bytes)> targets)
    {
        var need = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        foreach (var (target, bytes) in targets)
        {
            if (string.IsNullOrWhiteSpace(target)) continue;
            // Relative targets resolve against the current directory. Roots compare
            // case-insensitively, so "d:\" and "D:\" add into one entry.
            var root = Path.GetPathRoot(Path.GetFullPath(target));
            if (string.IsNullOrEmpty(root)) continue;
            need[root] = need.GetValueOrDefault(root) + bytes;
        }

        var result = new List<DriveNeed>();
        foreach (var (drive, needed) in need)
        {
            long free;
            // If free space cannot be read, long.MaxValue makes Enough true, so that drive passes.
            try { free = new DriveInfo(drive).AvailableFreeSpace; } catch { free = long.MaxValue; }
            result.Add(new DriveNeed(drive, needed, free));
        }
        return result;
    }

    /// <summary>
    /// Units are powers of 1024 formatted in the current culture, so 1.5 GiB shows as "1.5 GB" and
    /// anything under 1 MiB shows in KB.
    /// </summary>
    public static string Size(long bytes) =>
          bytes >= 1L << 40 ? $"{bytes / (double)(1L << 40):0.00} TB"
        : bytes >= 1L << 30 ? $"{bytes / (double)(1L << 30):0.0} GB"
        : bytes >= 1L << 20 ? $"{bytes / (double)(1L << 20):0} MB"
        : $"{bytes / 1024.0:0} KB";
}
