/*
 * Keeps a distant-light file and an optional LOD-light file in step, with one light sharing one
 * index across both. A value edit snapshots both records at that index and writes a snapshot back
 * on undo or redo. Add and delete edits instead flip a deleted flag at that index in each file, so
 * no list shrinks and every stored index stays valid. Adding needs both files to hold the same
 * number of lights first.
 */
namespace NodeRunner.Editor;

using NodeRunner.Data.Maps;

/// <summary>The paired distant-light and LOD-light values at one index, known to move together. Undo
/// and redo restore both records rather than deleted flags.</summary>
public readonly record struct LodLightValues(DistantLodLight Light, LodLight? Details)
{
    /// <summary>
    /// Details is null when there is no LOD file or it is shorter than the index; the distant index
    /// itself is not checked.
    /// </summary>
    public static LodLightValues Of(MapData distant, MapData? lod, int index) =>
        new(distant.DistantLights[index],
            lod is not null && index < lod.LodLights.Count ? lod.LodLights[index] : null);

    public void ApplyTo(MapData distant, MapData? lod, int index)
    {
        // Each record is written only when it differs from what is already stored.
        if (distant.DistantLights[index] != Light) distant.SetDistantLight(index, Light);
        // When Details is null or the LOD file lacks the index, the LOD file is left as it is, so
        // that snapshot never clears an existing LOD record.
        if (Details is { } details && lod is not null && index < lod.LodLights.Count
            && lod.LodLights[index] != details)
            lod.SetLodLight(index, details);
    }
}

/// <summary>One light's values, changed in both files.</summary>
public sealed class LodLightEdit(MapData distant, MapData? lod, int index, LodLightValues before, LodLightValues after, string description) : ILodLightEdit
{
    public string Description => description;
    public NodeRunner.Data.Maps.MapEntity? Subject => null;
    public MapData Distant => distant;
    public MapData? Lod => lod;
    public int Index => index;
    public LodLightValues Before => before;
    public LodLightValues After => after;

    /// <summary>
    /// Both snapshots belong to the same index, so undo and redo only swap which one is written.
    /// </summary>
    public void Undo() => before.ApplyTo(distant, lod, index);
    public void Redo() => after.ApplyTo(distant, lod, index);
}

/// <summary>A brand-new light, added to both files.</summary>
public sealed class LodLightAddEdit : ILodLightEdit
{
    private LodLightAddEdit(MapData distant, MapData lod, int index, string description)
    {
        Distant = distant; Lod = lod; Index = index; Description = description;
    }

    public string Description { get; }
    public NodeRunner.Data.Maps.MapEntity? Subject => null;
    public MapData Distant { get; }
    public MapData Lod { get; }
    public int Index { get; }
    /// <summary>
    /// Read from the files on each access, so it shows whatever is stored at the index now.
    /// </summary>
    public LodLightValues Values => LodLightValues.Of(Distant, Lod, Index);

    public static LodLightAddEdit Apply(MapData distant, MapData lod,
        DistantLodLight light, LodLight details, string description)
    {
        // With equal counts, the two appended lights land at the same index, which lets the
        // distant file's returned index serve for both.
        if (distant.DistantLights.Count != lod.LodLights.Count)
            throw new InvalidDataException("The two light files do not have the same number of lights.");
        var index = distant.AddDistantLight(light);
        lod.AddLodLight(details);
        return new LodLightAddEdit(distant, lod, index, description);
    }

    public void Undo() => SetDeleted(true);
    public void Redo() => SetDeleted(false);

    private void SetDeleted(bool deleted)
    {
        Distant.SetLightDeleted(Index, deleted);
        Lod.SetLightDeleted(Index, deleted);
    }
}

/// <summary>Soft-deleting a light in both files at once.</summary>
public sealed class LodLightDeleteEdit : ILodLightEdit
{
    private LodLightDeleteEdit(MapData distant, MapData? lod, int index, string description)
    {
        Distant = distant; Lod = lod; Index = index; Description = description;
    }

    public string Description { get; }
    public NodeRunner.Data.Maps.MapEntity? Subject => null;
    public MapData Distant { get; }
    public MapData? Lod { get; }
    public int Index { get; }

    /// <param name="index">The light's index, the same in both files.</param>
    public static LodLightDeleteEdit Apply(MapData distant, MapData? lod, int index, string description)
    {
        if (index < 0 || index >= distant.DistantLights.Count || distant.IsLightDeleted(index))
            throw new InvalidDataException("Distant light not found here.");
        var edit = new LodLightDeleteEdit(distant, lod, index, description);
        // Apply performs the deletion itself by calling Redo before returning the edit.
        edit.Redo();
        return edit;
    }

    public void Undo() => SetDeleted(false);
    public void Redo() => SetDeleted(true);

    private void SetDeleted(bool deleted)
    {
        Distant.SetLightDeleted(Index, deleted);
        // A missing LOD file, or one too short for the index, is skipped rather than failing.
        if (Lod is not null && Index < Lod.LodLights.Count) Lod.SetLightDeleted(Index, deleted);
    }
}
