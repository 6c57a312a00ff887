namespace NodeRunner.Data.Paths;

/// <summary>One vehicle-path neighbour reference with its raw flag bytes and length.</summary>
public readonly record struct PathLink(PathNodeId Target, byte Flags0, byte Flags1, byte Flags2, byte Length)
{
    /// <summary>
    /// Lane counts are 3-bit fields, so each ranges 0 to 7.
    /// </summary>
    public int LanesForward => (Flags2 >> 5) & 0x7;
    public int LanesBackward => (Flags2 >> 2) & 0x7;
    public bool IsShortcut => (Flags2 & 2) != 0;
    public bool DontUseForNavigation => (Flags2 & 1) != 0;
    public bool IsNarrowRoad => (Flags1 & 2) != 0;
}
