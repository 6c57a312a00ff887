/*
 * Extracts a ZIP stream into a folder while capping the number of entries and the total
 * uncompressed bytes written. Each entry's resolved path must fall inside the target folder.
 * Directory entries are created, and file entries are copied through one shared buffer that counts
 * down the byte budget.
 */
using System;
using System.IO;
using System.IO.Compression;
using NodeRunner.Editor.Localization;

namespace NodeRunner.Editor;

/// <summary>Opens a ZIP archive without letting a crafted one fill the disk or write outside the folder.</summary>
public static class SafeZip
{
    public static void Extract(Stream source, string folder, long maxBytes, int maxFiles)
    {
        using var archive = new ZipArchive(source, ZipArchiveMode.Read, leaveOpen: true);
        if (archive.Entries.Count > maxFiles)
        {
            throw new InvalidDataException(Loc.L($"trop de fichiers dans l'archive ({archive.Entries.Count})"));
        }

        string root = Path.GetFullPath(folder);
        // The trailing separator stops a sibling path from passing the prefix check; for example,
        // C:\outside\x would otherwise match the root C:\out.
        string rootWithSeparator = Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(root);

        long remaining = maxBytes;
        Span<byte> buffer = new byte[81920];

        foreach (var entry in archive.Entries)
        {
            var destination = Path.GetFullPath(Path.Combine(root, entry.FullName));
            if (!destination.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(Loc.L($"chemin invalide dans l'archive : {entry.FullName}"));
            }

            if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\'))
            {
                Directory.CreateDirectory(destination);
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            using var input = entry.Open();
            using var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None);

            int read;
            while ((read = input.Read(buffer)) > 0)
            {
                // The budget is charged before writing, so the chunk that exceeds it is never
                // written; with maxBytes 100 and reads of 64 and 64, the second read leaves -28
                // and throws.
                remaining -= read;
                if (remaining < 0)
                {
                    throw new InvalidDataException(Loc.L("archive trop grande une fois décompressée"));
                }
                output.Write(buffer[..read]);
            }
        }
    }
}
