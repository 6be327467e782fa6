using System.IO;
using System.IO.Hashing;
using System.Runtime.InteropServices;

namespace ImportMediaPro.Services;

/// <summary>xxHash64 of a file's bytes, read from the disk itself rather than the OS cache where the drive allows it.</summary>
public static class FileHasher
{
    /// <summary>
    /// Four MiB, a multiple of any common sector size, so every unbuffered read stays aligned in
    /// both length and offset.
    /// </summary>
    private const int BufferSize = 4 * 1024 * 1024;
    // FILE_FLAG_NO_BUFFERING — FileOptions has no named member for it.
    private const FileOptions NoBuffering = (FileOptions)0x20000000;

    /// <summary>
    /// Fixed sixteen lowercase digits, e.g. 255 becomes "00000000000000ff", so stored hashes
    /// compare as plain strings.
    /// </summary>
    public static string Hex(ulong h) => h.ToString("x16");

    public static async Task<string> HashStreamAsync(Stream s, CancellationToken ct)
    {
        var h = new XxHash64();
        var buf = new byte[BufferSize];
        int n;
        while ((n = await s.ReadAsync(buf, ct)) > 0)
            h.Append(buf.AsSpan(0, n));
        return Hex(h.GetCurrentHashAsUInt64());
    }

    /// <summary>Unbuffered first; falls back to an ordinary sequential read when the drive or file refuses it.</summary>
    public static string HashFileFromDisk(string path, CancellationToken ct)
    {
        // A failure part-way through the unbuffered read also lands here, and the file is then
        // hashed again from the start, so a hash never mixes the two reads.
        try { return HashUnbuffered(path, ct); }
        catch (Exception e) when (e is IOException or ArgumentException or UnauthorizedAccessException or NotSupportedException)
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, FileOptions.SequentialScan);
            return HashStreamAsync(fs, ct).GetAwaiter().GetResult();
        }
    }

    private static unsafe string HashUnbuffered(string path, CancellationToken ct)
    {
        // Unbuffered reads need a sector-aligned buffer.
        var mem = NativeMemory.AlignedAlloc(BufferSize, 4096);
        try
        {
            var buf = new Span<byte>(mem, BufferSize);
            using var handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.Read, NoBuffering | FileOptions.SequentialScan);
            var h = new XxHash64();
            long offset = 0;
            int n;
            // Offset grows only by whole reads; on an unbuffered handle each read but the last is
            // the full aligned buffer, so the next offset stays sector-aligned.
            while ((n = RandomAccess.Read(handle, buf, offset)) > 0)
            {
                // Checked per chunk so cancelling a long video stops within one 4 MiB read.
                ct.ThrowIfCancellationRequested();
                h.Append(buf[..n]);
                offset += n;
            }
            return Hex(h.GetCurrentHashAsUInt64());
        }
        finally { NativeMemory.AlignedFree(mem); }
    }
}
