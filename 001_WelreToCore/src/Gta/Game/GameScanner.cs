using System.Numerics;
using CodeWalker.GameFiles;

namespace WelreTo.Core.Gta.Game;

/// <summary>A standalone model in the game's RPFs, loadable/spawnable direct.</summary>
public sealed class GameAsset
{
    public string Name, Ext, Path;
    public uint Hash;
    /// <summary>
    /// -1 sets every bit. Classify only sets bits 0 to 22, so it never returns -1.
    /// </summary>
    public long Size, Categories = -1;   // bit i = GameCategories.All[i]
    internal RpfFileEntry? Entry;
    public override string ToString() => Name + Ext;
}

/// <summary>A placement decoded from the game: where a model sits in the world and which ymap declared it.</summary>
public readonly record struct GamePlacement(Vector3 Position, Quaternion Rotation, Vector3 Scale, string Ymap);
