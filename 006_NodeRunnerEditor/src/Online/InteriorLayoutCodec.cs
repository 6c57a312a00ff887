using NodeRunner.Data.Maps;

namespace NodeRunner.Editor.Online;

/// <summary>Codec for <see cref="InteriorLayoutEdit"/>: one layout record, added on both sides or removed on both.</summary>
internal sealed class InteriorLayoutCodec : EditCodec<InteriorLayoutEdit>
{
    public override string Tag => "interior-layout";

    protected override void Write(InteriorLayoutEdit edit, EditWriter w)
    {
        w.WriteEntity(edit.Interior);
        w.Write(edit.IsPortal);
        w.Write(edit.Added);
        w.Write(edit.Index);
        // Only an added record carries its contents, taken from the layout after the change at the
        // sent index.
        if (edit.Added && edit.IsPortal) w.Write(edit.After.Portals[edit.Index]);
        else if (edit.Added) w.Write(edit.After.Rooms[edit.Index]);
        // removing carries no record: the index pins it
    }

    public override IEdit Apply(EditReader r, string description)
    {
        var library = r.Context.Library;
        var interior = r.ReadEntity();
        bool portal = r.ReadBool();
        bool added = r.ReadBool();
        int index = r.ReadInt();
        // The library is addressed by the interior's archetype hash, so every room and portal
        // change targets that definition.
        uint hash = interior.ArchetypeHash;
        // The change is wrapped in a delegate so InteriorLayoutEdit.Apply decides when it runs;
        // the record is read from the payload now, before that.
        Func<int> change = added
            ? portal
                ? Add(r.ReadPortal(), p => library.AddPortal(hash, p))
                : Add(r.ReadRoom(), room => library.AddRoom(hash, room))
            : portal
                ? () => { library.RemovePortal(hash, index); return index; }
                : () => { library.RemoveRoom(hash, index); return index; };
        return InteriorLayoutEdit.Apply(library, interior, change, description, portal, added);

        // An added record must land at the index it took on the sending side.
        Func<int> Add<T>(T item, Func<T, int> add) => () =>
        {
            int added = add(item);
            // A different landing index means this copy's room or portal list differs from the
            // sender's, so the edit is refused.
            if (added != index) throw new InvalidDataException("Interior rooms differ here.");
            return added;
        };
    }
}
