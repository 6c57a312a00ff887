namespace NodeRunner.Editor.Online;

/// <summary>
/// What the session needs from an open document.
/// </summary>
public interface IOnlineDocument
{
    /// <summary>Encoder of the document edits.</summary>
    EditCodecs Codecs { get; }

    /// <summary>Document history, the session routes remote edits through it.</summary>
    EditHistory History { get; }

    /// <summary>Resolver a remote edit is rebuilt with.</summary>
    EditContext Context { get; }

    /// <summary>Replaces the document with the snapshot.</summary>
    void OpenSnapshot(SessionSnapshot snapshot);

    /// <summary>The document is loaded and usable.</summary>
    bool IsReady { get; }

    /// <summary>Fingerprint of the open document.</summary>
    string Fingerprint { get; }

    /// <summary>A session action of this author reached the document.</summary>
    void Applied(IEdit edit, string author, SessionAction action);

    /// <summary>Confirmation or warning of the session, shown to the user.</summary>
    void Notify(string text, bool warning = false);
}
