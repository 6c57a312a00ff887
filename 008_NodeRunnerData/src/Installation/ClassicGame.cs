namespace NodeRunner.Data.Installation;

/// <summary>
/// Earlier titles the tool recognises.
/// </summary>
public enum ClassicGame
{
    Gta3,
    ViceCity,
    SanAndreas,
}
