using System.Numerics;
using NodeRunner.Data.Maps;

namespace NodeRunner.Editor.Online;

/// <summary>Codec for <see cref="LodLightEdit"/>: an applied-in-full update to the distant light at an index, with the
/// details record at the same index when the payload carries one; otherwise the details stay as they were.</summary>
internal sealed class LodLightCodec : EditCodec<LodLightEdit>
{
    public override string Tag => "lod-light";

    protected override void Write(LodLightEdit edit, EditWriter w)
    {
        w.WriteMap(edit.Distant);
        w.Write(edit.Index);
        var light = edit.After.Light;
        w.Write(light.Position);
        w.Write(light.Rgbi);
        // The details travel only when there is a LOD file holding them.
        bool hasDetails = edit.Lod is not null && edit.After.Details is not null;
        w.Write(hasDetails);
        if (!hasDetails) return;
        w.WriteMap(edit.Lod!);
        var detail = edit.After.Details!.Value;
        w.Write(detail.Direction);
        w.Write(detail.Falloff);
        w.Write(detail.FalloffExponent);
        w.Write(detail.TimeAndStateFlags);
        w.Write(detail.Hash);
        w.Write(detail.ConeInnerAngle);
        w.Write(detail.ConeOuterAngleOrCapExt);
        w.Write(detail.CoronaIntensity);
    }

    public override IEdit Apply(EditReader r, string description)
    {
        var map = r.ReadMap();
        int index = r.ReadInt();
        // The index is checked against this copy's distant lights before anything else is read.
        if (index < 0 || index >= map.DistantLights.Count) throw new InvalidDataException("Distant light not found here.");

        var after = new DistantLodLight(r.ReadVector3(), r.ReadUInt());
        MapData? details = null;
        LodLight? afterDetails = null;
        // A flag byte says whether a details record follows; when there is none, the details stay
        // as they are.
        if (r.ReadBool())
        {
            details = r.ReadMap();
            // The details use the same index as the light, so the details map must hold at least
            // index + 1 records.
            if (index >= details.LodLights.Count) throw new InvalidDataException("Light details not found here.");
            afterDetails = new LodLight(r.ReadVector3(), r.ReadFloat(), r.ReadFloat(), r.ReadUInt(), r.ReadUInt(), r.ReadByte(), r.ReadByte(), r.ReadByte());
        }

        var before = LodLightValues.Of(map, details, index);
        // Without a payload record, the current details are written back unchanged.
        var values = new LodLightValues(after, afterDetails ?? before.Details);
        values.ApplyTo(map, details, index);
        // Before is captured ahead of ApplyTo, so undo restores both the light and its details as
        // this copy had them.
        return new LodLightEdit(map, details, index, before, values, description);
    }
}
