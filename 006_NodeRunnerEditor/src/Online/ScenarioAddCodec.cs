using NodeRunner.Data.Scenarios;

namespace NodeRunner.Editor.Online;

/// <summary>Codec for adding a scenario point: the region's name, the index it took, the index of the point it was
/// copied from, and the values it went in with.</summary>
internal sealed class ScenarioAddCodec : EditCodec<ScenarioAddEdit>
{
    public override string Tag => "scenario-add";

    protected override void Write(ScenarioAddEdit edit, EditWriter w)
    {
        w.Write(edit.RegionName);
        w.Write(edit.Index);
        w.Write(edit.TemplateIndex);
        ScenarioCodecs.Write(w, edit.Values);
    }

    public override IEdit Apply(EditReader r, string description)
    {
        var set = r.Context.Scenarios ?? throw new InvalidOperationException("No scenarios here.");
        var region = ScenarioCodecs.Region(set, r.ReadString());
        // Index is where the point landed on the sending side; template is the point it was copied
        // from, and is negative when there was none.
        int index = r.ReadInt(), template = r.ReadInt();
        var values = ScenarioCodecs.ReadValues(r);
        // A template outside this region's range is treated as having no template, not as a fault,
        // so the add still goes ahead.
        var point = template >= 0 && template < region.Points.Count ? region.Points[template] : null;
        // The sender's index is passed on, so the new point can be placed at the same slot it took
        // there.
        return ScenarioAddEdit.Apply(set, region, values, point, description, index);
    }
}

/// <summary>Codec for deleting a scenario point: the named region and index, checked against the copy the far end loaded.</summary>
internal sealed class ScenarioDeleteCodec : EditCodec<ScenarioDeleteEdit>
{
    public override string Tag => "scenario-delete";

    protected override void Write(ScenarioDeleteEdit edit, EditWriter w)
    {
        w.Write(edit.RegionName);
        w.Write(edit.Index);
    }

    public override IEdit Apply(EditReader r, string description)
    {
        var set = r.Context.Scenarios ?? throw new InvalidOperationException("No scenarios here.");
        var region = ScenarioCodecs.Region(set, r.ReadString());
        int index = r.ReadInt();
        // The index is checked against this copy's point count before it is used.
        if (index < 0 || index >= region.Points.Count) throw new InvalidDataException($"Scenario point {region.Name}:{index} not found here.");
        var point = region.Points[index];
        return ScenarioDeleteEdit.Apply(set, point, description) ?? throw new InvalidDataException("Scenario point not deleted here.");
    }
}

/// <summary>The values a scenario point is, and the region lookup the scenario codecs share.</summary>
internal static class ScenarioCodecs
{
    public static void Write(EditWriter w, ScenarioValues v)
    {
        w.Write(v.Position);
        w.Write(v.Heading);
        w.Write(v.TypeHash);
        // This order must match ReadValues: probability, start hour, end hour, availability,
        // radius, then time till the ped leaves.
        foreach (byte value in new[] { v.Probability, v.StartHour, v.EndHour, v.Availability, v.Radius, v.TimeTillPedLeaves })
            w.Write(value);
        w.Write(v.Flags);
    }

    public static ScenarioValues ReadValues(EditReader r)
        => new(r.ReadVector3(), r.ReadFloat(), r.ReadUInt(),
               r.ReadByte(), r.ReadByte(), r.ReadByte(), r.ReadByte(), r.ReadByte(), r.ReadByte(), r.ReadUInt());

    /// <summary>The region of the given name, or a fault that reads like the other misses here.</summary>
    public static ScenarioRegion Region(ScenarioSet set, string name)
        => set.Regions.FirstOrDefault(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidDataException($"Scenario region {name} not found here.");
}
