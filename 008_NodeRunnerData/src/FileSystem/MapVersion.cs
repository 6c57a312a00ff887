/*
 * Two map versions: SinglePlayer is 0 and Multiplayer is 1.
 */
namespace NodeRunner.Data.FileSystem;

public enum MapVersion
{
    SinglePlayer,
    Multiplayer
}
