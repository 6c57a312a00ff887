using System.Numerics;
using System.Text;
using NodeRunner.Data.Maps;

namespace NodeRunner.Editor.Tests;

/// <summary>Copying objects to paste elsewhere, and listing a pack in the game's DLC list.</summary>
public class CopyTests
{
    [Fact]
    public void ObjectCopy_PastesTheSelectionAtAnotherPlaceKeepingItsShape()
    {
        var world = new World();
        var a = world.Main.Entities[0];
        var b = world.Main.Entities[1];
        var turn = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, 0.5f);
        b.SetPlacement(b.Position, turn, new Vector3(2));

        var copied = ObjectCopy.Copy([a, b], world.Library.GetArchetype);
        var pasted = ObjectCopy.Paste(copied, new Vector3(100, 100, 10), world.Library.GetArchetype);

        Assert.Equal(b.Position - a.Position, pasted[1].Position - pasted[0].Position);
        Assert.Equal(new Vector3(105, 100, 10), pasted[1].Position);
        Assert.True(MathF.Abs(Quaternion.Dot(turn, pasted[1].Orientation)) > 0.9999f);
        Assert.Equal(new Vector3(2), pasted[1].Scale);
        Assert.Equal(b.ArchetypeHash, pasted[1].ArchetypeHash);
        Assert.NotEqual(0u, pasted[0].Guid);

        var shell = ObjectCopy.Paste(ObjectCopy.Copy([world.Interior], world.Library.GetArchetype), Vector3.Zero, world.Library.GetArchetype)[0];
        Assert.True(shell.IsInterior);
    }

    [Fact]
    public void DlcList_AddsAPackOnceAndRemovesItKeepingTheFilesLayout()
    {
        byte[] file = Encoding.UTF8.GetBytes("<SMandatoryPacksData>\r\n\t<Paths>\r\n\t\t<Item>dlcpacks:/mpbeach/</Item>\r\n\t</Paths>\r\n</SMandatoryPacksData>\r\n");

        var added = DlcList.Add(file, "harbour")!;
        Assert.Equal(["dlcpacks:/mpbeach/", "dlcpacks:/harbour/"], DlcList.Entries(added));
        Assert.Contains("\t\t<Item>dlcpacks:/harbour/</Item>\r\n", Encoding.UTF8.GetString(added));
        Assert.True(DlcList.Contains(added, "harbour"));
        Assert.Null(DlcList.Add(added, "harbour"));

        Assert.Equal(file, DlcList.Remove(added, "harbour"));
        Assert.Null(DlcList.Remove(file, "harbour"));
    }

    [Fact]
    public void DlcList_AddsAPackThatIsOnlyCommentedOut()
    {
        byte[] file = Encoding.UTF8.GetBytes("<Paths>\n\t<Item>dlcpacks:/mpbeach/</Item>\n\t<!--<Item>dlcpacks:/harbour/</Item>-->\n</Paths>\n");

        Assert.False(DlcList.Contains(file, "harbour"));
        Assert.Equal("<Paths>\n\t<Item>dlcpacks:/mpbeach/</Item>\n\t<Item>dlcpacks:/harbour/</Item>\n\t<!--<Item>dlcpacks:/harbour/</Item>-->\n</Paths>\n",
            Encoding.UTF8.GetString(DlcList.Add(file, "harbour")!));
    }
}
