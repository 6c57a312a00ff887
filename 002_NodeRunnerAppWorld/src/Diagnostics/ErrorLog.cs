namespace NodeRunner.App.Diagnostics;

/// <summary>
/// The failures caught during the session, kept for the editor's Errors tab: what was being done,
/// and what went wrong. Safe to add to from any thread.
/// </summary>
internal static class ErrorLog
{
    /// <summary>One failure: when, while doing what, and its message (with the exception's details
    /// when there was one).</summary>
    internal sealed record Entry(DateTime Time, string What, string Message, string? Details)
    {
        public override string ToString() =>
            Details is null ? $"{Time:HH:mm:ss} {What} : {Message}" : $"{Time:HH:mm:ss} {What} : {Message}\n{Details}";
    }

    private static readonly List<Entry> _entries = new();

    public static void Add(string what, Exception error) =>
        Add(new Entry(DateTime.Now, what, error.Message, error.ToString()));

    public static void Add(string what, string message) =>
        Add(new Entry(DateTime.Now, what, message, null));

    private static void Add(Entry entry)
    {
        lock (_entries)
        {
            _entries.Add(entry);
        }
    }

    /// <summary>The failures so far, oldest first, as a copy.</summary>
    public static IReadOnlyList<Entry> Snapshot()
    {
        lock (_entries)
        {
            return _entries.ToArray();
        }
    }
}
