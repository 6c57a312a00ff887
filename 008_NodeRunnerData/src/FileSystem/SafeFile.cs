/*
 * Writes a file by filling a sibling .tmp file, flushing it to disk and moving it over the target,
 * so the target is replaced in one step.
 */
using System.Text;

namespace NodeRunner.Data.FileSystem;

public static class SafeFile
{
    public static void WriteAllText(string path, string text)
    {
        // UTF8Encoding(false) writes no byte order mark.
        WriteAllBytes(path, new UTF8Encoding(false).GetBytes(text));
    }

    public static void WriteAllBytes(string path, byte[] bytes)
    {
        var tmp = path + ".tmp";
        try
        {
            using (var file = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                file.Write(bytes);
                file.Flush(true);
            }
            File.Move(tmp, path, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Cleanup errors are ignored so that the original exception is the one rethrown.
            try { File.Delete(tmp); }
            catch (Exception ex2) when (ex2 is IOException or UnauthorizedAccessException) { }
            throw;
        }
    }
}
