namespace NodeRunner.Editor.Online;

/// <summary>Codec for <see cref="PortalEdit"/>: a single portal change, applied to the copy the far end loaded.</summary>
internal sealed class PortalCodec : EditCodec<PortalEdit>
{
    public override string Tag => "portal";

    protected override void Write(PortalEdit edit, EditWriter w)
    {
        w.WriteEntity(edit.Interior);
        w.Write(edit.Index);
        w.Write(edit.After);
    }

    public override IEdit Apply(EditReader r, string description)
    {
        var interior = r.ReadEntity();
        int index = r.ReadInt();
        // The portal is read as the last argument, after the interior and index, matching the
        // write order.
        return PortalEdit.Apply(r.Context.Library, interior, index, r.ReadPortal(), description);
    }
}
