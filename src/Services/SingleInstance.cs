/*
 * Keeps one running copy per user. The first process creates the named mutex, later ones send
 * their arguments over a pipe with the same name, and the first one's background loop passes them
 * to a callback. IsFirst decides which role a process takes.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace ImportMediaPro.Services;

public static class SingleInstance
{
    private static readonly string Name = $"ImportMediaPro.{Environment.UserName}";
    /// <summary>
    /// Holding the mutex in a static field keeps it reachable for the life of the process; nothing
    /// here releases it.
    /// </summary>
    private static Mutex? _mutex;

    public static bool IsFirst()
    {
        _mutex = new Mutex(true, Name, out bool created);
        return created;
    }

    public static void SendToFirst(string[] args)
    {
        try
        {
            using var c = new NamedPipeClientStream(".", Name, PipeDirection.Out);
            // This waits up to 3000 ms. If no listener answers, the exception is swallowed and the
            // arguments are dropped.
            c.Connect(3000);
            using var w = new StreamWriter(c);
            w.Write(string.Join("\n", args));
        }
        catch { }
    }

    public static void Listen(Action<string[]> onArgs)
    {
        _ = Task.Run(async () =>
        {
            while (true)
            {
                try
                {
                    await using var s = new NamedPipeServerStream(Name,
                        PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    await s.WaitForConnectionAsync();
                    using var r = new StreamReader(s);
                    var text = await r.ReadToEndAsync();
                    // Splitting on newlines and dropping empty entries means empty arguments
                    // vanish, and an argument containing a newline arrives as several. The
                    // callback runs on a thread-pool thread.
                    onArgs(text.Split('\n', StringSplitOptions.RemoveEmptyEntries));
                }
                catch { await Task.Delay(500); }
            }
        });
    }
}
