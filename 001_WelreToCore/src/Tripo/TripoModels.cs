namespace WelreTo.Core.Tripo;

public static class TripoModels
{
    /// <summary>True for the low-poly editions; false for the others.</summary>
    public static bool IsP(string? id) => id is not null && id.StartsWith("P");

    /// <summary>The generation editions, newest first: (id, caption, max faces, pbr).</summary>
    public static readonly (string Id, string Name, int MaxFaces, bool Pbr)[] All =
    {
        ("P2-20260801", "Tripo P2 (low poly, game ready)", 50000, true),
        ("P1-20260311", "Tripo P1 (low poly)", 20000, false),
        ("v3.1-20260211", "Tripo H3.1 (high detail)", 1500000, true),
        ("v3.0-20250812", "Tripo H3.0", 1000000, true),
        ("v2.5-20250123", "Tripo H2.5", 500000, false),
    };
}
