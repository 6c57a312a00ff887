using System.Collections.Generic;

namespace NodeRunner.Editor.Localization;

/// <summary>
/// The English interface. Each key is the *exact* French string used in code:
/// N° d'index, Ctrl+Z, Édition, Normal (repli)... (characters are kept)
///
/// Rule: if a key is missing, the French is shown. Never an error or an
/// empty string, a label is always legible: an incomplete translation
/// downgrades the interface, it must not break it. A UI string with
/// values in it is translated as an L("fr {0}") template (Localization.cs).
/// </summary>
public static partial class English
{
    /// <summary>The translated strings, by French key.</summary>
    public static readonly IReadOnlyDictionary<string, string> Texts = Build();
}
