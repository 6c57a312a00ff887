namespace WelreTo.Core.Gta.Game;

public sealed partial class GameFiles
{
    /// <summary>The archetype hashes of every interior (MLO) archetype in the game's type files,
    /// under its own name and its definition name (the type index is built on first use).</summary>
    public IReadOnlyCollection<uint> ArchetypeMloNames
    {
        get
        {
            BuildTypeIndex();
            lock (ytypOfMlo) return ytypOfMlo.Keys.ToArray();
        }
    }
}
