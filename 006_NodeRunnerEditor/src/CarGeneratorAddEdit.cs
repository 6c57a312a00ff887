namespace NodeRunner.Editor;

using NodeRunner.Data.Maps;

/// <summary>Add a parking spot as its own document entry.</summary>
public sealed class CarGeneratorAddEdit : ICarGeneratorEdit
{
    CarGeneratorAddEdit(MapData map, int index, string description)
    {
        Map = map;
        Index = index;
        Description = description;
    }

    public string Description { get; }
    public MapEntity? Subject => null;
    public MapData Map { get; }
    public int Index { get; }

    /// <summary>
    /// Reported as visible even while undone, so callers see what Redo brings back.
    /// </summary>
    public CarGenerator Spot => Map.CarGenerators[Index] with { IsDeleted = false };

    public static CarGeneratorAddEdit Apply(MapData map, CarGenerator spot, string description)
    {
        int index = map.AddCarGenerator(
            spot with { SourceIndex = -1, IsDeleted = false });
        return new(map, index, description);
    }

    // The slot stays so later indices keep their identity; Undo hides it.
    public void Undo() => Map.SetCarGenerator(Index, Map.CarGenerators[Index] with { IsDeleted = true });
    public void Redo() => Map.SetCarGenerator(Index, Map.CarGenerators[Index] with { IsDeleted = false });
}
