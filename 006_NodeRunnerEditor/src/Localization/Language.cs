namespace NodeRunner.Editor.Localization;

/// <summary>Language of the editor interface.</summary>
public enum Language
{
    /// <summary>
    /// French is the default and the reference language, its strings are the keys.
    /// </summary>
    French,
    English
}
