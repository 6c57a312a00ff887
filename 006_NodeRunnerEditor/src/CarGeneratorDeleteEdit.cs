/*
 * Marks one parking spot as deleted but keeps its slot. Apply checks the index and runs Redo, so
 * the spot is already hidden on return. Undo and Redo only flip IsDeleted on whatever record is at
 * Index at that moment.
 */
namespace NodeRunner.Editor;

using System.IO;
using NodeRunner.Data.Maps;

/// <summary>Delete a parking spot; Undo restores it in place.</summary>
public sealed class CarGeneratorDeleteEdit : ICarGeneratorEdit
{
    CarGeneratorDeleteEdit(MapData map, int index, string description)
    {
        Map = map;
        Index = index;
        Description = description;
    }

    public string Description { get; }
    public MapEntity? Subject => null;
    public MapData Map { get; }
    public int Index { get; }

    public static CarGeneratorDeleteEdit Apply(MapData map, int index, string description)
    {
        // An index out of range, or a spot already marked deleted, fails before any change is
        // made.
        if (index < 0 || index >= map.CarGenerators.Count || map.CarGenerators[index].IsDeleted)
            throw new InvalidDataException("Parking spot not found here.");
        CarGeneratorDeleteEdit edit = new(map, index, description);
        edit.Redo();
        return edit;
    }

    public void Undo() => Map.SetCarGenerator(Index, Map.CarGenerators[Index] with { IsDeleted = false });
    public void Redo() => Map.SetCarGenerator(Index, Map.CarGenerators[Index] with { IsDeleted = true });
}
