using NodeRunner.Data.Maps;

namespace NodeRunner.Editor.Online;

/// <summary>Encodes changing a timecycle zone's fields, addressed by the container that owns the list and the zone's
/// index within it, the same shape every other container's codec uses.</summary>
internal sealed class TimecycleCodec : EditCodec<TimecycleEdit>
{
    public override string Tag => "timecycle";

    protected override void Write(TimecycleEdit edit, EditWriter w)
    {
        w.WriteMap(edit.Map);
        w.Write(edit.Index);
        var after = edit.After;
        w.Write(after.NameHash);
        w.Write(after.BoundsMin);
        w.Write(after.BoundsMax);
        w.Write(after.Percentage);
        w.Write(after.Range);
        w.Write(after.StartHour);
        w.Write(after.EndHour);
    }

    public override IEdit Apply(EditReader r, string description)
    {
        var map = r.ReadMap();
        int index = r.ReadInt();
        if (index < 0 || index >= map.TimecycleModifiers.Count) throw new InvalidDataException("Timecycle zone not found here.");
        // The local zone is captured before the change so undo restores it, and fields that do not
        // travel keep their local values.
        var before = map.TimecycleModifiers[index];
        var after = before with
        {
            NameHash = r.ReadUInt(), BoundsMin = r.ReadVector3(), BoundsMax = r.ReadVector3(),
            Percentage = r.ReadFloat(), Range = r.ReadFloat(), StartHour = r.ReadUInt(), EndHour = r.ReadUInt(),
        };
        map.SetTimecycleModifier(index, after);
        return new TimecycleEdit(map, index, before, after, description);
    }
}

/// <summary>Encodes adding a timecycle zone - the container, where it lands, and the zone's values - and re-applies it
/// on the far copy, which must have the same number of zones before it.</summary>
internal sealed class TimecycleAddCodec : EditCodec<TimecycleAddEdit>
{
    public override string Tag => "timecycle-add";

    protected override void Write(TimecycleAddEdit edit, EditWriter w)
    {
        w.WriteMap(edit.Map);
        w.Write(edit.Index);
        var zone = edit.Zone;
        w.Write(zone.NameHash);
        w.Write(zone.BoundsMin);
        w.Write(zone.BoundsMax);
        w.Write(zone.Percentage);
        w.Write(zone.Range);
        w.Write(zone.StartHour);
        w.Write(zone.EndHour);
    }

    public override IEdit Apply(EditReader r, string description)
    {
        var map = r.ReadMap();
        // A zone is only ever appended, so the sender's index must equal this copy's zone count;
        // for example, index 5 needs exactly 5 zones here.
        if (r.ReadInt() != map.TimecycleModifiers.Count) throw new InvalidDataException("Timecycle zones differ here.");
        // The zone fields are read in the same order Write sends them; any field not set here
        // keeps its type's default.
        var zone = new TimecycleModifier
        {
            NameHash = r.ReadUInt(), BoundsMin = r.ReadVector3(), BoundsMax = r.ReadVector3(),
            Percentage = r.ReadFloat(), Range = r.ReadFloat(), StartHour = r.ReadUInt(), EndHour = r.ReadUInt(),
        };
        return TimecycleAddEdit.Apply(map, zone, description);
    }
}

/// <summary>Encodes deleting a timecycle zone - its container and index - and re-applies it on the far copy.</summary>
internal sealed class TimecycleDeleteCodec : EditCodec<TimecycleDeleteEdit>
{
    public override string Tag => "timecycle-delete";

    protected override void Write(TimecycleDeleteEdit edit, EditWriter w)
    {
        w.WriteMap(edit.Map);
        w.Write(edit.Index);
    }

    public override IEdit Apply(EditReader r, string description)
    {
        var map = r.ReadMap();
        // Range checking of the index is left to TimecycleDeleteEdit.Apply; this codec does no
        // check of its own.
        return TimecycleDeleteEdit.Apply(map, r.ReadInt(), description);
    }
}
