/*
 * Sends a room's new definition with each portal changed alongside it, and hands them to
 * RoomEdit.Apply on the receiving library.
 */
using NodeRunner.Data.Maps;

namespace NodeRunner.Editor.Online;

/// <summary>Codec for <see cref="RoomEdit"/>: the room's new definition, plus each portal changed along with it.</summary>
internal sealed class RoomCodec : EditCodec<RoomEdit>
{
    public override string Tag => "room";

    protected override void Write(RoomEdit edit, EditWriter w)
    {
        w.WriteEntity(edit.Interior);
        w.Write(edit.Index);
        w.Write(edit.After);
        // Each portal goes as its index then its new value, the pair Apply reads back for each
        // list entry.
        w.WriteList(edit.Portals, p =>
        {
            w.Write(p.Index);
            w.Write(p.After);
        });
    }

    public override IEdit Apply(EditReader r, string description)
    {
        var interior = r.ReadEntity();
        int index = r.ReadInt();
        var after = r.ReadRoom();
        var portals = r.ReadList(() => (r.ReadInt(), r.ReadPortal()));
        return RoomEdit.Apply(r.Context.Library, interior, index, after, description, portals);
    }
}
