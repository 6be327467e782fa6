using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using MediaDevices;
using ImportMediaPro.Models;

namespace ImportMediaPro.Services;

/// <summary>
/// Mirrorless cameras, in their (PTP) mode, on the File/Camera path: a connected camera
/// appears as a drive-less USB source and its DCIM tree is scanned over MTP (the Windows
/// portable-device interface, via MediaDevices). Deletes and thumbnails go to the camera
/// for real. A camera switched into its *USB storage* mode (WPD container id starting
/// MSC) is deliberately skipped — the normal drive scan already covers that volume, and
/// listing it twice would double every file.
/// </summary>
public static class MtpService
{
    private static readonly object Gate = new();
    private static readonly Dictionary<string, MediaDevice> Connected = new();

    /// <summary>The currently-connected cameras as selectable source rows.</summary>
    public static List<SourceOption> DetectCameras()
    {
        var rows = new List<SourceOption>();
        IEnumerable<MediaDevice> devices;
        // GetDevices is materialised once so the loop works on a fixed list; any failure while
        // enumerating yields an empty list rather than an exception.
        try { devices = MediaDevice.GetDevices()?.ToList() ?? new List<MediaDevice>(); }
        catch { return rows; }

        foreach (var d in devices)
        {
            try
            {
                if (d.PnPDeviceID?.Contains("WPDBUSENUM", StringComparison.OrdinalIgnoreCase) == true)
                    continue; // USB *storage* container — the drive scan handles it
                // Get connects and caches the device, so merely detecting a camera opens a
                // connection that is kept until it is unplugged or DisconnectAll runs.
                var info = Get(d.DeviceId);
                if (info.Protocol?.StartsWith("MSC", StringComparison.OrdinalIgnoreCase) == true)
                    continue; // mass-storage protocol — same reason
                // A blank friendly name falls back to the model; if both are null the label is
                // just " (USB camera)".
                var name = string.IsNullOrWhiteSpace(info.FriendlyName) ? info.Model : info.FriendlyName;
                rows.Add(new SourceOption($"{name?.Trim()} (USB camera)", null, true, false, d.DeviceId));
            }
            catch { /* the camera vanished between enumeration and us */ }
        }
        // The prune runs after detection so any cached id not in this round's rows counts as
        // unplugged and is disconnected.
        lock (Gate)
        {
            // Drop cached connections whose camera has been unplugged.
            foreach (var key in Connected.Keys.Where(k => rows.All(o => o.MtpDeviceId != k)).ToList())
            {
                try { Connected[key].Disconnect(); } catch { }
                Connected.Remove(key);
            }
        }
        return rows;
    }

    private static MediaDevice Get(string deviceId)
    {
        lock (Gate)
        {
            // A cached device that has lost its connection is not reused; it is looked up again
            // and replaces the stale entry.
            if (Connected.TryGetValue(deviceId, out var d) && d.IsConnected)
                return d;
            var dev = MediaDevice.GetDevices()?
                          .FirstOrDefault(x => x.DeviceId == deviceId)
                      ?? throw new IOException("The camera is no longer connected.");
            dev.Connect();
            Connected[deviceId] = dev;
            return dev;
        }
    }

    /// <summary>Recursively collects every file under a camera's DCIM/PRIVATE folders.</summary>
    public static List<ScannedFile> FindFiles(string deviceId, CancellationToken ct)
    {
        var dev = Get(deviceId);
        var roots = new List<string>();
        // Every top-level storage is scanned; a camera with two card slots yields two storages and
        // both are searched.
        foreach (var storage in dev.GetDirectories("\\"))
        {
            var found = false;
            foreach (var sub in new[] { "DCIM", "PRIVATE" })
            {
                var candidate = $"{storage.TrimEnd('\\')}\\{sub}";
                if (!dev.DirectoryExists(candidate)) continue;
                roots.Add(candidate);
                found = true;
            }
            // DCIM and PRIVATE can both be roots for one storage; the bare storage root is added
            // only when neither exists, so files are never listed twice.
            if (!found) roots.Add(storage); // no DCIM — scan the storage root itself
        }

        var files = new List<ScannedFile>();
        foreach (var root in roots)
            foreach (var f in dev.GetDirectoryInfo(root).EnumerateFiles("*", SearchOption.AllDirectories))
            {
                ct.ThrowIfCancellationRequested();
                // The date falls back from authored to last-write to creation time, and only then
                // to the current time.
                var date = f.DateAuthored ?? f.LastWriteTime ?? f.CreationTime ?? DateTime.Now;
                files.Add(new ScannedFile(f.FullName, (long)f.Length, date, MediaTypes.Classify(f.Name)));
            }
        // Sorting by path, ignoring case, makes the order stable across scans whatever order the
        // device returns.
        files.Sort((a, b) => string.Compare(a.Path, b.Path, StringComparison.OrdinalIgnoreCase));
        return files;
    }

    /// <summary>Read stream for a file on the camera (used for hashing + the grid's deferred metadata pass).</summary>
    public static Stream OpenRead(string deviceId, string path) => Get(deviceId).GetFileInfo(path).OpenRead();

    /// <summary>First <paramref name="max"/> bytes of a file — enough for size/dimension sniffing and XMP.</summary>
    public static byte[] ReadHeader(string deviceId, string path, int max = 256 * 1024)
    {
        using var s = OpenRead(deviceId, path);
        var buf = new byte[max];
        var got = 0;
        // Read may return fewer bytes than asked, so the loop keeps reading until max bytes are in
        // or the stream ends.
        while (got < max)
        {
            var n = s.Read(buf, got, max - got);
            if (n <= 0) break;
            got += n;
        }
        // A file shorter than max gives a shorter array; an empty file gives an empty one.
        Array.Resize(ref buf, got);
        return buf;
    }

    /// <summary>The camera's own preview JPEG for a file, or null if it doesn't have one.</summary>
    public static byte[]? ReadThumbnail(string deviceId, string path)
    {
        try
        {
            using var s = Get(deviceId).GetFileInfo(path).OpenThumbnail();
            using var ms = new MemoryStream();
            s.CopyTo(ms);
            // An empty preview stream is reported as null, the same as having no preview.
            return ms.Length > 0 ? ms.ToArray() : null;
        }
        catch { return null; }
    }

    /// <summary>Deletes a file on the camera. Some cameras only allow reading over MTP — surface that.</summary>
    public static void Delete(string deviceId, string path)
    {
        try { Get(deviceId).DeleteFile(path); }
        catch (Exception ex)
        {
            throw new IOException("the camera refused the delete — some cameras only allow reading over USB (delete in camera, or use a card reader). [" + ex.Message + "]", ex);
        }
    }

    /// <summary>Releases every cached camera connection (called on app shutdown).</summary>
    public static void DisconnectAll()
    {
        lock (Gate)
        {
            foreach (var d in Connected.Values)
            {
                try { d.Disconnect(); } catch { }
            }
            Connected.Clear();
        }
    }
}
