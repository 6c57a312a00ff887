namespace NodeRunner.Data.Installation;

/// <summary>
/// Earlier titles the tool recognises.
/// </summary>
public enum ClassicGame
{
    Gta3,
    ViceCity,
    SanAndreas,
    /// <summary>The edition whose collision table ClassicCollisions.Surface tells apart.</summary>
    Lcs,
}
