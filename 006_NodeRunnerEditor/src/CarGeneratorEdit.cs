/*
 * Swaps whole parking spot records at one index: Undo writes the before record and Redo the after
 * one. Building the edit changes nothing in the map by itself.
 */
namespace NodeRunner.Editor;

using NodeRunner.Data.Maps;

/// <summary>A reversible replacement of one spot (add, delete, or move).</summary>
public sealed class CarGeneratorEdit(MapData map, int index, CarGenerator before,
    CarGenerator after, string description) : ICarGeneratorEdit
{
    public string Description { get; } = description;
    public MapEntity? Subject => null;
    public MapData Map { get; } = map;
    public int Index { get; } = index;
    public CarGenerator Before => before;
    public CarGenerator After => after;

    public void Undo() => Map.SetCarGenerator(Index, before);
    public void Redo() => Map.SetCarGenerator(Index, after);
}
