namespace NodeRunner.Editor;

/// <summary>A map shipped as its own DLC pack, for the single-player game.</summary>
public static class SoloPack
{
    /// <summary>The pack's line in <c>dlclist.xml</c>: its folder under <c>dlcpacks</c>.</summary>
    public static string ListEntry(string name) => $"dlcpacks:/{name.Trim().TrimEnd('/')}/";
}
