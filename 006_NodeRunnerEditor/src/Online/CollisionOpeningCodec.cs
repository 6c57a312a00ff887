using NodeRunner.Data.Collisions;

namespace NodeRunner.Editor.Online;

/// <summary>Codec for collision openings: a list of openings, each carried with its name.</summary>
internal sealed class CollisionOpeningCodec : EditCodec<CollisionOpeningEdit>
{
    public override string Tag => "collision-opening";

    protected override void Write(CollisionOpeningEdit edit, EditWriter w)
    {
        WriteOpenings(edit, w);
    }

    public override IEdit Apply(EditReader r, string description)
    {
        // The openings are read in full before the collision context is checked, so a missing
        // context fails only after the whole payload has been consumed.
        var openings = ReadOpenings(r);
        var edit = new CollisionOpeningEdit(r.Context.Collisions ?? throw new InvalidOperationException("No collision edits here."),
                                            description, openings);
        // The edit is built from the payload and then redone, so applying it on arrival goes
        // through the same path as a local redo.
        edit.Redo();
        return edit;
    }

    /// <summary>The wire shape of a collision-opening edit: per opening its name, bottom, normal, width, height and depth.</summary>
    public static void WriteOpenings(CollisionOpeningEdit edit, EditWriter w)
    {
        w.WriteList(edit.Openings, o =>
        {
            w.Write(o.Path);
            w.WriteList(o.Opening.Bottom, w.Write);
            w.WriteList(o.Opening.Normal, w.Write);
            w.Write(o.Opening.Width);
            w.Write(o.Opening.Height);
            w.Write(o.Opening.Depth);
        });
    }

    /// <summary>The decoding half of <see cref="WriteOpenings"/>.</summary>
    public static List<(string Name, CollisionOpening Opening)> ReadOpenings(EditReader r)
        => r.ReadList(() =>
        {
            string name = r.ReadString();
            var bottom = r.ReadList(r.ReadFloat);
            var normal = r.ReadList(r.ReadFloat);
            // Bottom and normal travel as length-prefixed lists, so the count is checked here;
            // anything but three numbers is rejected before an opening is built.
            if (bottom.Count != 3 || normal.Count != 3) throw new InvalidDataException("Collision opening: 3 numbers expected.");
            // The three trailing floats are width, height and depth, matching the order
            // WriteOpenings writes them in.
            return (name, new CollisionOpening(bottom.ToArray(), normal.ToArray(), r.ReadFloat(), r.ReadFloat(), r.ReadFloat()));
        });
}
