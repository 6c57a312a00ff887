namespace NodeRunner.Data.Dlc;

public interface IDlcManifestReader
{
    /// <summary>One line per dlcpacklist / dlcpacklist_wildcard / dlcpacklist_wildcardexclude statement, in manifest order.</summary>
    IReadOnlyList<string> ReadPackList(byte[] data);

    DlcSetup ReadSetup(byte[] data);

    /// <summary>
    /// Decodes a pack's content manifest.
    /// </summary>
    DlcContent ReadContent(byte[] data);
}
