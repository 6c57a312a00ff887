namespace NodeRunner.Data.Native.Gta4;

/// <summary>Épisode de GTA IV.</summary>
public enum Gta4Episode
{
    /// <summary>
    /// Base is the main game; the other two are its episodes.
    /// </summary>
    Base,
    LostAndDamned,
    BalladOfGayTony,
}
