/*
 * Carries a whole new value for one parking spot, addressed by its map and its index in that map's
 * list, and replays it on the receiving copy. Apply reads the fields back in exactly the order
 * Write puts them out, so a field added to one must be added to the other at the same place.
 */
using System.Numerics;
using NodeRunner.Data.Maps;

namespace NodeRunner.Editor.Online;

/// <summary>Codec for parking-spot changes: an applied-in-full update to the spot at a given index.</summary>
internal sealed class CarGeneratorCodec : EditCodec<CarGeneratorEdit>
{
    public override string Tag => "car-generator";

    protected override void Write(CarGeneratorEdit edit, EditWriter w)
    {
        w.WriteMap(edit.Map);
        w.Write(edit.Index);
        var after = edit.After;
        w.Write(after.Position);
        w.Write(after.Orientation.X);
        w.Write(after.Orientation.Y);
        w.Write(after.Width);
        w.Write(after.CarModel);
        w.Write(after.Flags);
        w.Write(after.Color1);
        w.Write(after.Color2);
        w.Write(after.Color3);
        w.Write(after.Color4);
        w.Write(after.PopGroup);
        w.Write(after.Livery);
    }

    public override IEdit Apply(EditReader r, string description)
    {
        var map = r.ReadMap();
        int index = r.ReadInt();
        // An index from a copy with a different spot count is refused before anything changes.
        if (index < 0 || index >= map.CarGenerators.Count) throw new InvalidDataException("Parking spot not found here.");
        var before = map.CarGenerators[index];

        // Fields the payload does not carry keep the receiver's own value.
        var after = before with
        {
            Position = r.ReadVector3(),
            Orientation = new Vector2(r.ReadFloat(), r.ReadFloat()),
            Width = r.ReadFloat(),
            CarModel = r.ReadUInt(),
            Flags = r.ReadUInt(),
            Color1 = r.ReadInt(), Color2 = r.ReadInt(), Color3 = r.ReadInt(), Color4 = r.ReadInt(),
            PopGroup = r.ReadUInt(),
            Livery = r.ReadInt(),
        };
        map.SetCarGenerator(index, after);
        return new CarGeneratorEdit(map, index, before, after, description);
    }
}
