using System.Buffers.Binary;
using NodeRunner.Data.FileSystem;
using NodeRunner.Data.Native.Resources;
using WelreTo.Core.Gta.Anim;
using WelreTo.Core.Gta.Game;
using WelreTo.Core.Gta.Import;

namespace WelreTo.Core.Tests;

public class GtaImportTests
{
    [Fact]
    public void GameFilesAndImporterRefuseWhatIsNotTheirs()
    {
        var dir = Path.Combine(Path.GetTempPath(), "welreto_tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Assert.False(GameFiles.LooksLikeGta(dir, out _));
        Assert.Throws<DirectoryNotFoundException>(() => GameFiles.Open(dir, null));
        File.WriteAllText(Path.Combine(dir, "GTA5_Enhanced.exe"), "");
        Assert.True(GameFiles.LooksLikeGta(dir, out var gen9));
        Assert.True(gen9);

        Assert.True(GtaImporter.CanImport("a/B.YDR.xml"));
        Assert.False(GtaImporter.CanImport("a/b.obj"));
        var obj = Path.Combine(dir, "b.obj");
        File.WriteAllText(obj, "");
        Assert.Throws<NotSupportedException>(() => GtaImporter.Import(obj));
    }

    [Fact]
    public void ClipDictionaryReadsTheClipAndItsBoneTurn()
    {
        // The smallest clip dictionary ClipDictionaryReader reads, its pointers into the system
        // segment (0x50000000): one clip of one animation of two frames, whose one track turns
        // bone 4242 (kind 1, a rotation) from none to 90 degrees about Z, in four raw float channels.
        var d = new byte[0x1C0];
        void U16(int at, int v) => BinaryPrimitives.WriteUInt16LittleEndian(d.AsSpan(at), (ushort)v);
        void U32(int at, uint v) => BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(at), v);
        void F32(int at, float v) => BinaryPrimitives.WriteSingleLittleEndian(d.AsSpan(at), v);
        void Ptr(int at, int to) => BinaryPrimitives.WriteUInt64LittleEndian(d.AsSpan(at), 0x50000000ul + (uint)to);
        Ptr(0x28, 0x40); U16(0x30, 1);                                          // the entries, one
        Ptr(0x40, 0x50);
        U32(0x50, 0x1234ABCD); Ptr(0x58, 0x70);                                  // entry: hash, clip
        U32(0x80, 1); Ptr(0x88, 0xE0); Ptr(0xC0, 0xF0);                          // clip: one animation, name
        F32(0xC8, 0); F32(0xCC, 1.5f); F32(0xD0, 1);                             // start, end, rate
        "pack:/spin.clip"u8.CopyTo(d.AsSpan(0xE0));
        U16(0x104, 2); U16(0x106, 2); F32(0x108, 1.5f);                          // animation: frames, frames per sequence, duration
        Ptr(0x130, 0x150); U16(0x138, 1); Ptr(0x140, 0x158); U16(0x148, 1);      // its sequences and tracks, one each
        Ptr(0x150, 0x160);
        U16(0x158, 4242); d[0x15B] = 1;                                          // track: bone, kind
        U32(0x164, 58); U16(0x176, 2); U16(0x178, 16);                           // sequence: data size, frames, bytes a frame
        float h = MathF.Sqrt(0.5f);
        float[] frames = [0, 0, 0, 1, 0, 0, h, h];
        for (int i = 0; i < frames.Length; i++) F32(0x180 + i * 4, frames[i]);
        U16(0x1A0 + 3 * 2, 4);                                                   // four raw float channels
        for (int slot = 0; slot < 4; slot++) U16(0x1B2 + slot * 2, slot);       // of track 0, slots x, y, z, w
        var ycd = ResourceFile.Write(new ResourceHeader(46, 0x10, 0), d);

        var clip = Assert.Single(YcdIO.Read(ycd, "spin.ycd"));
        Assert.Equal("spin", clip.Name);
        Assert.Equal(0x1234ABCDu, clip.Hash);
        Assert.Equal(1.5f, clip.Duration);
        var track = Assert.Single(clip.Tracks);
        Assert.Equal(4242, (int)track.Bone);
        Assert.Equal(1, (int)track.Track);
        Assert.Equal(new System.Numerics.Vector4(0, 0, 0, 1), track.Values[0]);
        Assert.Equal(90f, 2f * MathF.Acos(track.Values[^1].W) * 180f / MathF.PI, 0.01f);
    }
}
