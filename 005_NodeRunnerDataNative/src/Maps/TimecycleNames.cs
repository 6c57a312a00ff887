/*
 * Scans every .xml entry of the archive file system, keeps those whose file name starts with
 * timecycle_mods, and uses a regex to pull each modifier name into one set, where names that
 * differ only in case count once.
 */
using System.Text;
using System.Text.RegularExpressions;
using NodeRunner.Data.Native.Archives;

namespace NodeRunner.Data.Native.Maps;

// Timecycle modifier names declared in the timecycle_mods*.xml files of the archives.
public static partial class TimecycleNames
{
    [GeneratedRegex("<modifier name=\"([^\"]+)\"")]
    private static partial Regex ModifierName();

    public static HashSet<string> Read(RpfFileSystem files)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in files.EnumerateFiles(".xml"))
        {
            if (!Path.GetFileName(path).StartsWith("timecycle_mods", StringComparison.OrdinalIgnoreCase))
                continue;

            var content = files.ReadFile(path);
            // Entries whose read returns null are skipped, so they do not stop the scan.
            if (content is null) continue;

            var text = Encoding.UTF8.GetString(content);
            foreach (Match match in ModifierName().Matches(text))
            {
                names.Add(match.Groups[1].Value);
            }
        }

        return names;
    }
}
