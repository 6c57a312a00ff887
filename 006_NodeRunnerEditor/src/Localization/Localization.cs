using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;

namespace NodeRunner.Editor.Localization;

/// <summary>
/// Localization of the editor: the reference language is French, the label is
/// the key. L() takes one of the fixed literals of the editor and returns the
/// equivalent in the selected language; without English it returns the French.
///
/// The key looks up the exact string first. For an interpolated string,
/// L($"X {i + 1} sur {Total}") is looked up as the template "X {0} sur {1}":
/// the values are turned into holes before the lookup and put back into the
/// translated template, so they are never translated themselves.
/// </summary>
public static class Loc
{
    /// <summary>Chosen language, the French by default.</summary>
    public static Language Current { get; set; } = Language.French;

    /// <summary>Translated templates, by key.</summary>
    private static readonly Dictionary<string, string?> Cache = new(StringComparer.Ordinal);
    private static readonly object CacheLock = new();

    /// <summary>True when the interface language is the French.</summary>
    public static bool IsFrench => Current == Language.French;

    /// <summary>
    /// Culture of the numbers displayed in the editor: none in French (the
    /// numbers follow the culture of the process), the invariant culture
    /// otherwise.
    /// </summary>
    public static IFormatProvider? Numbers => IsFrench ? null : CultureInfo.InvariantCulture;

    /// <summary>
    /// The fixed French text, in the selected language. Without translation the
    /// French is returned.
    /// </summary>
    public static string L(string french)
    {
        // The empty string returns at once, so it never reaches the template lookup or the cache.
        if (IsFrench || french.Length == 0)
            return french;

        // A null template means no translation, so the French key itself is shown.
        return Template(french) ?? french;
    }

    /// <summary>
    /// The interpolated text, in the selected language when the template is
    /// known: the formatted values are lifted out of the key and put back after
    /// the translation of the template, so they are never translated.
    /// </summary>
    public static string L([InterpolatedStringHandlerArgument]
                           ref LocHandler text) => text.ToStringAndClear();

    /// <summary>True when a template is known for this text.</summary>
    public static bool HasEnglish(string key) => FindTemplate(key) != null;

    /// <summary>Translated template of a key, cached.</summary>
    internal static string? Template(string key)
    {
        lock (CacheLock)
        {
            // A cached null is a miss already looked up, so an untranslated key is not searched
            // again.
            if (Cache.TryGetValue(key, out var cached))
                return cached;

            string? translated = FindTemplate(key);

            // The cache is emptied as a whole past 20,000 keys, which bounds memory when
            // interpolated keys vary.
            if (Cache.Count > 20_000)
                Cache.Clear();

            Cache[key] = translated;
            return translated;
        }
    }

    /// <summary>Translated template of a key, findable or not.</summary>
    private static string? FindTemplate(string key)
    {
        if (English.Texts.TryGetValue(key, out var translated))
            return translated;

        // a '##' marker ends the text to translate: what follows it is kept
        // as it is
        int marker = key.IndexOf("##", StringComparison.Ordinal);
        if (marker >= 0)
        {
            // A key starting with the marker has no text to translate and is returned whole.
            if (marker == 0)
                return key;

            return FindTemplate(key[..marker]) is { } body
                ? body + key[marker..] : null;
        }

        // otherwise the pieces between the holes are translated one by one,
        // the holes kept as they are
        var joined = new StringBuilder(key.Length + 8);
        // The loop runs while from equals the length, so a hole at the very end still gets an
        // empty trailing piece.
        for (int from = 0; from <= key.Length; )
        {
            int hole = NextHole(key, from, out int holeEnd);
            int end = hole < 0 ? key.Length : hole;

            // One untranslatable piece fails the whole key, so a partly English text is never
            // produced.
            if (!TranslatePiece(key[from..end], joined))
                return null;

            if (hole < 0)
                break;

            joined.Append(key, hole, holeEnd - hole);
            from = holeEnd;
        }
        return joined.ToString();
    }

    /// <summary>
    /// Adds the translation of a text piece, its leading and trailing marks
    /// kept as they are. False when the piece has no translation.
    /// </summary>
    private static bool TranslatePiece(string piece, StringBuilder result)
    {
        // no French word: a code identifier or a value, kept as it is
        if (!NeedsWords(piece))
        {
            result.Append(piece);
            return true;
        }

        int margin = 0;
        while (margin < piece.Length && !char.IsLetterOrDigit(piece[margin]))
            margin++;

        // trailing marks are lifted out of the matching, except a parenthesis
        // or a full stop, which may belong to the text
        int end = piece.Length;
        // Given "Lissage :", the core is "Lissage" and " :" is appended again after the
        // translation.
        while (end > margin && !char.IsLetterOrDigit(piece[end - 1]) &&
               piece[end - 1] is not (')' or '.'))
            end--;

        string core = piece[margin..end];
        if (!English.Texts.TryGetValue(core, out var translated))
        {
            // a full stop ending a sentence ('Lissage.') is matched without it
            string body = core.TrimEnd('.', ' ');
            if (body.Length == core.Length ||
                !English.Texts.TryGetValue(body, out translated))
                return false;

            // The dropped full stop is appended again, so "Lissage." gives the English text with
            // its full stop.
            translated += core[body.Length..];
        }

        result.Append(piece, 0, margin)
              .Append(translated)
              .Append(piece, end, piece.Length - end);
        return true;
    }

    /// <summary>True when the text has French words to translate, not a code identifier.</summary>
    private static bool NeedsWords(string text)
    {
        // Two lowercase letters in a row count as a word: "X1", "ID" or "{0}" are kept as they
        // are.
        for (int i = 1; i < text.Length; i++)
        {
            if (char.IsLower(text[i]) && char.IsLower(text[i - 1]))
                return true;
        }

        return false;
    }

    /// <summary>Next hole in a template: {n}, n being one value of the text.</summary>
    private static int NextHole(string key, int from, out int end)
    {
        // A hole needs at least three characters, "{" then a digit then "}", hence the bound of
        // length minus 2.
        for (int i = from; i < key.Length - 2; i++)
        {
            if (key[i] != '{' || !char.IsAsciiDigit(key[i + 1]))
                continue;

            int n = i + 1;
            while (n < key.Length && char.IsAsciiDigit(key[n]))
                n++;

            // An opening brace with digits but no closing brace is not a hole, and the search goes
            // on past it.
            if (n < key.Length && key[n] == '}')
            {
                end = n + 1;
                return i;
            }
        }

        end = -1;
        return -1;
    }

    /// <summary>Puts the pieces back into the translation of a template.</summary>
    internal static string Fill(string template, List<string> values)
    {
        var filled = new StringBuilder(template.Length + 32);
        int i = 0;
        while (true)
        {
            int hole = NextHole(template, i, out int end);
            if (hole < 0)
                break;

            filled.Append(template, i, hole - i);

            // the translators write the pieces as {0}, {1}...: the numeric
            // value is the index of the piece, anywhere in the text
            int index = int.Parse(template.AsSpan(hole + 1, end - hole - 2),
                                  NumberStyles.Integer, CultureInfo.InvariantCulture);
            // A hole whose index has no value is dropped, not left as "{n}" in the text.
            if (index < values.Count)
                filled.Append(values[index]);

            i = end;
        }

        return filled.Append(template, i, template.Length - i).ToString();
    }
}

[InterpolatedStringHandler]
public ref struct LocHandler
{
    private DefaultInterpolatedStringHandler _french;
    private readonly StringBuilder? _key;
    private readonly List<string>? _values;

    public LocHandler(int literalLength, int formattedCount)
    {
        // The French text is always built as well, since it is returned whenever no template is
        // found.
        _french = new DefaultInterpolatedStringHandler(literalLength, formattedCount);

        // the French interface needs neither the key nor the pieces: skipping
        // them spares a StringBuilder and a list per call
        if (!Loc.IsFrench)
        {
            _key = new StringBuilder(literalLength + formattedCount * 3);
            _values = new List<string>(formattedCount);
        }
    }

    public void AppendLiteral(string value)
    {
        _french.AppendLiteral(value);
        _key?.Append(value);
    }

    public void AppendFormatted<T>(T value, int alignment = 0, string? format = null)
    {
        if (_key == null)
        {
            _french.AppendFormatted(value, alignment, format);
            return;
        }

        // formatted with the invariant culture, the value becomes a hole of the key
        var piece = new DefaultInterpolatedStringHandler(0, 1, CultureInfo.InvariantCulture);
        piece.AppendFormatted(value, alignment, format);
        Add(piece.ToStringAndClear());
    }

    public void AppendFormatted(string? value, int alignment = 0, string? format = null)
    {
        if (_key == null)
        {
            _french.AppendFormatted(value, alignment, format);
            return;
        }

        // the alignment is applied to the value, which keeps the columns
        Add(alignment == 0 ? value ?? ""
          : alignment < 0  ? (value ?? "").PadRight(-alignment)
                           : (value ?? "").PadLeft(alignment));
    }

    private void Add(string text)
    {
        // The value goes into the French text too, so the French fallback holds the same values as
        // the key.
        _french.AppendLiteral(text);
        // Each value becomes "{n}", n being its position: "Page {0} sur {1}" for two values.
        _key!.Append('{').Append(_values!.Count).Append('}');
        _values.Add(text);
    }

    /// <summary>
    /// The filled translation when a template exists, the French string
    /// otherwise.
    /// </summary>
    public string ToStringAndClear()
    {
        string french = _french.ToStringAndClear();
        if (_key == null)
            return french;

        // The key is only looked up when the handler was built in English, as it is null in
        // French.
        return Loc.Template(_key.ToString()) is { } template
            ? Loc.Fill(template, _values!) : french;
    }
}
