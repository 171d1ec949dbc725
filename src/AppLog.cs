namespace LantaVex;

/// <summary>
/// A small rolling text log (phone (dis)connections and problems) for the tray viewer.
/// Lines are kept in memory; the log window reads a snapshot and listens for new lines.
/// </summary>
public static class AppLog
{
    private const int MaxLines = 500;
    private static readonly object Lock = new();
    private static readonly LinkedList<string> Lines = new();

    /// <summary>Raised (on a background thread) with each new line: "HH:mm:ss  message".</summary>
    public static event Action<string>? Written;

    public static void Write(string message)
    {
        string line = $"{DateTime.Now:HH:mm:ss}  {message}";
        lock (Lock)
        {
            Lines.AddLast(line);
            // Caps memory at MaxLines by dropping the oldest line, so the snapshot holds at most
            // 500 lines.
            if (Lines.Count > MaxLines)
                Lines.RemoveFirst();
        }
        // Invoked outside the lock so a slow subscriber never holds up other writers; handlers run
        // on whichever thread called Write.
        Written?.Invoke(line);
    }

    public static string[] Snapshot()
    {
        lock (Lock)
            return [.. Lines];
    }
}
