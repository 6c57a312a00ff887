using System.Numerics;
using NodeRunner.Data.Maps;

namespace NodeRunner.Editor.Online;

/// <summary>
/// Codec for <see cref="InteriorCreateEdit"/>: a new interior, carried as its map, name, position and orientation.
/// </summary>
internal sealed class InteriorCreateCodec : EditCodec<InteriorCreateEdit>
{
    public override string Tag => "interior-create";

    protected override void Write(InteriorCreateEdit edit, EditWriter w)
    {
        // An interior with no map cannot be addressed on the far end, so sending one fails here.
        w.WriteMap(edit.Interior.Map ?? throw new InvalidOperationException("Interior without a map."));
        w.Write(edit.Name);
        w.Write(edit.Interior.Position);
        w.Write(edit.Interior.Orientation);
    }

    public override IEdit Apply(EditReader r, string description)
    {
        // Map, name, position and orientation are read in the order Write sends them.
        var map = r.ReadMap();
        string name = r.ReadString();
        Vector3 position = r.ReadVector3();
        var orientation = r.ReadQuaternion();
        return InteriorCreateEdit.Apply(r.Context.Library, map, name, position, orientation, description);
    }
}

/// <summary>Codec for <see cref="InteriorDuplicateEdit"/>: the copy names the original by its definition hash, and
/// carries its own name, position and orientation.</summary>
internal sealed class InteriorDuplicateCodec : EditCodec<InteriorDuplicateEdit>
{
    public override string Tag => "interior-duplicate";

    protected override void Write(InteriorDuplicateEdit edit, EditWriter w)
    {
        w.WriteMap(edit.Interior.Map ?? throw new InvalidOperationException("Interior without a map."));
        // The original interior is named by its definition hash, so the far copy must already hold
        // a definition with that hash.
        w.Write(edit.SourceHash);
        w.Write(edit.Name);
        w.Write(edit.Interior.Position);
        w.Write(edit.Interior.Orientation);
    }

    public override IEdit Apply(EditReader r, string description)
    {
        var map = r.ReadMap();
        uint sourceHash = r.ReadUInt();
        string name = r.ReadString();
        Vector3 position = r.ReadVector3();
        var orientation = r.ReadQuaternion();
        return InteriorDuplicateEdit.Apply(r.Context.Library, map, sourceHash, name, position, orientation, description);
    }
}
