/*
 * Reads and edits the game's DLC list as raw text, using the regex-matched Item elements in place
 * of a parsed XML tree. Decode splits off a UTF-8 byte order mark, the edits splice strings, and
 * Encode puts the mark back, so all other bytes, comments and indentation are kept. Find and
 * InComment together ignore items that lie inside XML comments when checking, adding or removing
 * an entry, and entries are compared through SoloPack.ListEntry.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace NodeRunner.Editor;

/// <summary>
/// The game's `dlclist.xml`, edited as text: it ships with comments, and a
/// round trip through a parser would gain nothing but lost formatting.
/// </summary>
public static partial class DlcList
{
    /// <summary>The file's place in `update.rpf`.</summary>
    public const string PathInUpdate = @"common\data\dlclist.xml";

    /// <summary>
    /// Returns the trimmed inner text of each Item match, in document order.
    /// </summary>
    public static IReadOnlyList<string> Entries(byte[] file) =>
        [.. ItemPattern().Matches(Decode(file).Text).Select(m => m.Groups[1].Value.Trim())];

    public static bool Contains(byte[] file, string name) => Find(Decode(file).Text, name) is not null;

    /// <summary>The file with <paramref name="name"/> added, or <see langword="null"/> when present.</summary>
    public static byte[]? Add(byte[] file, string name)
    {
        var (text, bom) = Decode(file);
        // Null tells the caller that nothing changed because the entry is already listed.
        if (Find(text, name) is not null)
            return null;
        int close = text.LastIndexOf("</Paths>", StringComparison.OrdinalIgnoreCase);
        if (close < 0)
            throw new InvalidDataException("dlclist.xml : liste <Paths> introuvable.");
        // The new line uses CRLF if the file contains any CRLF, and a bare LF otherwise.
        string newline = text.Contains("\r\n") ? "\r\n" : "\n";
        // The last entry's own indentation is kept for the new one.
        int lastItem = text.LastIndexOf("</Item>", close, StringComparison.OrdinalIgnoreCase);
        // The search steps backward past closing tags that sit inside comments, so a commented-out
        // entry is not used as the anchor.
        while (lastItem > 0 && InComment(text, lastItem))
            lastItem = text.LastIndexOf("</Item>", lastItem - 1, StringComparison.OrdinalIgnoreCase);
        string entry = $"<Item>{SoloPack.ListEntry(name)}</Item>";
        if (lastItem >= 0)
        {
            int start = text.LastIndexOf('\n', lastItem) + 1;
            string indent = new(text[start..lastItem].TakeWhile(c => c is '\t' or ' ').ToArray());
            int end = lastItem + "</Item>".Length;
            text = text[..end] + newline + indent + entry + text[end..];
        }
        else
            text = text[..close] + "\t" + entry + newline + text[close..];
        return Encode(text, bom);
    }

    /// <summary>The file without <paramref name="name"/>, or <see langword="null"/> when absent.</summary>
    public static byte[]? Remove(byte[] file, string name)
    {
        var (text, bom) = Decode(file);
        var match = Find(text, name);
        if (match is null)
            return null;
        int start = match.Index, end = match.Index + match.Length;
        // The line goes whole: its indentation before, its newline after.
        int lineStart = text.LastIndexOf('\n', Math.Max(0, start - 1)) + 1;
        // The whole line is removed only when nothing but whitespace surrounds the item, so
        // "\t<Item>x</Item>\r\n" vanishes entirely, while an item sharing its line with other text
        // leaves the rest of the line in place.
        if (string.IsNullOrWhiteSpace(text[lineStart..start]))
        {
            int lineEnd = text.IndexOf('\n', end);
            if (lineEnd >= 0 && string.IsNullOrWhiteSpace(text[end..lineEnd]))
            {
                start = lineStart;
                end = lineEnd + 1;
            }
        }
        return Encode(text[..start] + text[end..], bom);
    }

    /// <summary>
    /// Matching ignores case, surrounding whitespace and a trailing slash on either side.
    /// </summary>
    private static Match? Find(string text, string name) =>
        ItemPattern().Matches(text).FirstOrDefault(m => !InComment(text, m.Index) &&
            m.Groups[1].Value.Trim().TrimEnd('/').Equals(SoloPack.ListEntry(name).TrimEnd('/'), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// An index counts as commented when the nearest "&lt;!--" at or before it is still unclosed at
    /// that index.
    /// </summary>
    private static bool InComment(string text, int index)
    {
        int open = text.LastIndexOf("<!--", index, StringComparison.Ordinal);
        if (open < 0)
            return false;
        int close = text.IndexOf("-->", open + 4, StringComparison.Ordinal);
        return close < 0 || close > index;
    }

    private static (string Text, bool Bom) Decode(byte[] file)
    {
        // The three-byte UTF-8 mark is stripped before decoding and remembered so Encode can
        // restore it.
        bool bom = file.Length >= 3 && file[0] == 0xEF && file[1] == 0xBB && file[2] == 0xBF;
        return (Encoding.UTF8.GetString(file, bom ? 3 : 0, file.Length - (bom ? 3 : 0)), bom);
    }

    /// <summary>
    /// UTF8Encoding(false) has an empty preamble, so a file without a mark is written back without
    /// one.
    /// </summary>
    private static byte[] Encode(string text, bool bom) =>
        [.. new UTF8Encoding(bom).GetPreamble(), .. Encoding.UTF8.GetBytes(text)];

    /// <summary>
    /// The content may not contain '&lt;', so an Item holding nested markup is not matched.
    /// </summary>
    [GeneratedRegex(@"<Item>([^<]*)</Item>", RegexOptions.IgnoreCase)]
    private static partial Regex ItemPattern();
}
