using System.Collections.Concurrent;

namespace WelreTo.Core.IO;

/// <summary>
/// Files whose bytes are made and written in the background (textures an import only needs
/// later). A path stays pending until its file is on disk; a reader waits for it first.
/// </summary>
public static class PendingFiles
{
    static readonly ConcurrentDictionary<string, Task> pending = new(StringComparer.OrdinalIgnoreCase);

    static string Key(string path) => Path.GetFullPath(path);

    public static bool IsPending(string path) => pending.ContainsKey(Key(path));

    /// <summary>Makes the bytes and writes the file on a worker thread; a path already queued is left to its first job.</summary>
    public static void Queue(string path, Func<byte[]> make)
    {
        var key = Key(path);
        var done = new TaskCompletionSource();
        if (!pending.TryAdd(key, done.Task)) return;
        Task.Run(() =>
        {
            try
            {
                var bytes = make();
                Directory.CreateDirectory(Path.GetDirectoryName(key)!);
                File.WriteAllBytes(key, bytes);
            }
            catch { }
            finally { pending.TryRemove(key, out _); done.SetResult(); }
        });
    }

    /// <summary>Blocks until the file of this path is no longer pending.</summary>
    public static void Wait(string path)
    {
        if (pending.TryGetValue(Key(path), out var t)) t.Wait();
    }

    /// <summary>Waits for every pending file, at most this many milliseconds.</summary>
    public static bool WaitAll(int milliseconds) => Task.WaitAll(pending.Values.ToArray(), milliseconds);
}
