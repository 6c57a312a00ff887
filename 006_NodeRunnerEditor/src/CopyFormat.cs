namespace NodeRunner.Editor;

/// <summary>Code format of the document copies.</summary>
public enum CopyFormat
{
    /// <summary>
    /// Languages the document copies can be written as.
    /// </summary>
    Lua,
    Json,
    CSharp
}
