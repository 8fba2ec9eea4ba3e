namespace Quatezo.App;

/// <summary>
/// The app's log file, in the folder the app keeps its own files in.
/// </summary>
internal static class AppLog
{
    public static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Quatezo");
    private static readonly string FilePath = Path.Combine(Folder, "quatezo.log");
    private static readonly object Gate = new();

    public static bool Enabled { get; set; } = true;

    /// <summary>
    /// Reads 0 when no log file exists yet, for example before the first line or right after Erase.
    /// </summary>
    public static long SizeBytes => File.Exists(FilePath) ? new FileInfo(FilePath).Length : 0;

    public static void Write(string line)
    {
        // Erase ignores this switch, so a log can be erased while logging is off.
        if (!Enabled) return;
        // One lock covers appending and erasing, so a delete cannot land in the middle of a write
        // from this process.
        lock (Gate)
        {
            try
            {
                // Recreates the folder if it was removed while the app ran; does nothing when it
                // exists.
                Directory.CreateDirectory(Folder);
                File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {line}{Environment.NewLine}");
            }
            catch (IOException) { /* a line that cannot be written is lost, not the app */ }
        }
    }

    public static void Erase()
    {
        lock (Gate)
        {
            try { File.Delete(FilePath); }
            catch (IOException) { }
        }
    }
}
