/*
 * Sends one scenario point's new values, addressed by its region's name and its index there, and
 * on receipt sets them on the matching point.
 */
using NodeRunner.Data.Scenarios;

namespace NodeRunner.Editor.Online;

/// <summary>Codec for changing a scenario point: the region first, as its name, then the point's index in it, then
/// the point's new values.</summary>
internal sealed class ScenarioCodec : EditCodec<ScenarioEdit>
{
    public override string Tag => "scenario";

    protected override void Write(ScenarioEdit edit, EditWriter w)
    {
        // A point with no region still sends a name, so the payload keeps its shape.
        w.Write(edit.Point.Region?.Name ?? "");
        w.Write(edit.Point.Index);
        var after = edit.After;
        w.Write(after.Position);
        w.Write(after.Heading);
        w.Write(after.TypeHash);
        foreach (byte value in new[] { after.Probability, after.StartHour, after.EndHour, after.Availability, after.Radius, after.TimeTillPedLeaves })
            w.Write(value);
        w.Write(after.Flags);
    }

    public override IEdit Apply(EditReader r, string description)
    {
        var set = r.Context.Scenarios ?? throw new InvalidOperationException("No scenarios here.");
        string region = r.ReadString();
        int index = r.ReadInt();
        // Region names match without regard to case.
        var found = set.Regions.FirstOrDefault(g => string.Equals(g.Name, region, StringComparison.OrdinalIgnoreCase));
        // A missing region and an out-of-range index give the same fault, raised before any value
        // is read.
        if (found is null || index < 0 || index >= found.Points.Count) throw new InvalidDataException($"Scenario point {region}:{index} not found here.");
        var point = found.Points[index];
        // Reads the same fields, in the same order, as the writes and the foreach in Write.
        var after = new ScenarioValues(r.ReadVector3(), r.ReadFloat(), r.ReadUInt(),
                                       r.ReadByte(), r.ReadByte(), r.ReadByte(), r.ReadByte(), r.ReadByte(), r.ReadByte(), r.ReadUInt());
        // Kept before SetValues so the edit holds both versions.
        var before = point.Values;
        set.SetValues(point, after);
        return new ScenarioEdit(set, point, before, after, description);
    }
}
