/*
 * Converts light and parking-spot add and delete edits to bytes and back. Each Write names its
 * maps through EditWriter, then writes the edit's index and values; the matching Apply reads the
 * same fields in the same order from an EditReader, which resolves the maps on the receiving
 * machine, and then hands them to the edit type's static Apply. Any field added to a Write has to
 * be read at the same point in its Apply, or every later field is misread.
 */
using System.Numerics;
using NodeRunner.Data.Maps;
using NodeRunner.Editor.Online;

namespace NodeRunner.Editor.Online;

/// <summary>Light add. Carries the whole light, since there is nothing to point at on the other end.</summary>
internal sealed class LodLightAddCodec : EditCodec<LodLightAddEdit>
{
    public override string Tag => "lod-light-add";

    protected override void Write(LodLightAddEdit edit, EditWriter w)
    {
        w.WriteMap(edit.Distant);
        w.WriteMap(edit.Lod);
        w.Write(edit.Index);
        var light = edit.Values.Light;
        var detail = edit.Values.Details.Value;
        w.Write(light.Position);
        w.Write(light.Rgbi);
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
        var distant = r.ReadMap();
        var lod = r.ReadMap();
        // A custom lod map that is not the distant map itself is tied to the distant map by taking
        // its name hash as its parent.
        if (lod.IsCustom && !ReferenceEquals(lod, distant)) { lod.ParentHash = distant.NameHash; }
        // The sender's index has to equal this machine's light count, so the new light lands at
        // the end on both sides: if the sender wrote 12 and only 11 distant lights are here, the
        // add is refused.
        if (r.ReadInt() != distant.DistantLights.Count) { throw new InvalidDataException("Distant lights differ here."); }
        var light = new DistantLodLight(r.ReadVector3(), r.ReadUInt());
        // Arguments are evaluated left to right, so these reads follow the written order:
        // direction, falloff, exponent, flags, hash, then the three one-byte values.
        var values = new LodLight(r.ReadVector3(), r.ReadFloat(), r.ReadFloat(), r.ReadUInt(), r.ReadUInt(), r.ReadByte(), r.ReadByte(), r.ReadByte());
        return LodLightAddEdit.Apply(distant, lod, light, values, description);
    }
}

/// <summary>Light delete.</summary>
internal sealed class LodLightDeleteCodec : EditCodec<LodLightDeleteEdit>
{
    public override string Tag => "lod-light-delete";

    protected override void Write(LodLightDeleteEdit edit, EditWriter w)
    {
        w.WriteMap(edit.Distant);
        // The flag tells the reader whether a lod map follows, since a delete may have none.
        w.Write(edit.Lod is not null);
        if (edit.Lod is not null) { w.WriteMap(edit.Lod); }
        w.Write(edit.Index);
    }

    public override IEdit Apply(EditReader r, string description)
    {
        var distant = r.ReadMap();
        var lod = r.ReadBool() ? r.ReadMap() : null;
        return LodLightDeleteEdit.Apply(distant, lod, r.ReadInt(), description);
    }
}

/// <summary>Parking spot add.</summary>
internal sealed class CarGeneratorAddCodec : EditCodec<CarGeneratorAddEdit>
{
    public override string Tag => "car-generator-add";

    protected override void Write(CarGeneratorAddEdit edit, EditWriter w)
    {
        w.WriteMap(edit.Map);
        w.Write(edit.Index);
        var spot = edit.Spot;
        w.Write(spot.Position);
        // Only X and Y are sent, and the reader builds a Vector2 from them.
        w.Write(spot.Orientation.X);
        w.Write(spot.Orientation.Y);
        w.Write(spot.Width);
        w.Write(spot.CarModel);
        w.Write(spot.Flags);
        w.Write(spot.Color1);
        w.Write(spot.Color2);
        w.Write(spot.Color3);
        w.Write(spot.Color4);
        w.Write(spot.PopGroup);
        w.Write(spot.Livery);
    }

    public override IEdit Apply(EditReader r, string description)
    {
        var map = r.ReadMap();
        // The same end-of-list check as for lights: the written index must equal the number of
        // parking spots already here.
        if (r.ReadInt() != map.CarGenerators.Count) { throw new InvalidDataException("Parking spots differ here."); }
        var spot = new CarGenerator
        {
            Position = r.ReadVector3(),
            Orientation = new Vector2(r.ReadFloat(), r.ReadFloat()),
            Width = r.ReadFloat(),
            CarModel = r.ReadUInt(),
            Flags = r.ReadUInt(),
            Color1 = r.ReadInt(),
            Color2 = r.ReadInt(),
            Color3 = r.ReadInt(),
            Color4 = r.ReadInt(),
            PopGroup = r.ReadUInt(),
            Livery = r.ReadInt(),
        };
        return CarGeneratorAddEdit.Apply(map, spot, description);
    }
}

/// <summary>Parking spot delete.</summary>
internal sealed class CarGeneratorDeleteCodec : EditCodec<CarGeneratorDeleteEdit>
{
    public override string Tag => "car-generator-delete";

    protected override void Write(CarGeneratorDeleteEdit edit, EditWriter w)
    {
        w.WriteMap(edit.Map);
        w.Write(edit.Index);
    }

    /// <summary>
    /// The map is read before the index, matching the order Write puts them in.
    /// </summary>
    public override IEdit Apply(EditReader r, string description) => CarGeneratorDeleteEdit.Apply(r.ReadMap(), r.ReadInt(), description);
}
