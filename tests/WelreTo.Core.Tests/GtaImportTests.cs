/*
 * These tests check that game-folder detection and the importer refuse what is not theirs, then
 * build small resources byte by byte and check what the readers make of them. Page grows a system
 * page in 16-byte-aligned blocks and turns its offsets into pointers in the 0x50000000 segment.
 * Drawable fills one with a texture, a shader group and a triangle, and the dictionary and
 * fragment test puts that under two different roots, writes each with ResourceFile.Write and
 * imports it. The clip test lays out its fixed-size buffer with local writers instead. Each test
 * that touches disk works in a new GUID-named folder under the temp path.
 */
using System.Buffers.Binary;
using System.Text;
using CodeWalker.GameFiles;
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
        // A GUID-named folder per run keeps runs from seeing each other's files.
        var dir = Path.Combine(Path.GetTempPath(), "welreto_tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Assert.False(GameFiles.LooksLikeGta(dir, out _));
        // An existing folder without the executable still makes Open throw
        // DirectoryNotFoundException, so Open checks for more than the folder itself.
        Assert.Throws<DirectoryNotFoundException>(() => GameFiles.Open(dir, null));
        // An empty file with this name is enough for LooksLikeGta to accept the folder, and for
        // this name it reports gen9 as true.
        File.WriteAllText(Path.Combine(dir, "GTA5_Enhanced.exe"), "");
        Assert.True(GameFiles.LooksLikeGta(dir, out var gen9));
        Assert.True(gen9);

        // CanImport matches the two-part .ydr.xml extension whatever its case; .obj is refused,
        // and Import throws NotSupportedException for it instead of returning.
        Assert.True(GtaImporter.CanImport("a/B.YDR.xml"));
        Assert.False(GtaImporter.CanImport("a/b.obj"));
        var obj = Path.Combine(dir, "b.obj");
        File.WriteAllText(obj, "");
        Assert.Throws<NotSupportedException>(() => GtaImporter.Import(obj));
    }

    /// <summary>A resource's system page, laid out at the offsets NodeRunner.Data.Native's readers read.</summary>
    private sealed class Page
    {
        /// <summary>
        /// Every offset that Add, List and Bytes return indexes into this array, which only grows.
        /// </summary>
        public byte[] Data = [];
        /// <summary>
        /// Rounds the current length up to a multiple of 16, then grows the array to hold size
        /// bytes there; e.g. length 20 gives (20+15)&amp;~15 = 32, the array becomes 32+size bytes
        /// and 32 is returned, with the gap left zero.
        /// </summary>
        public int Add(int size) { int at = (Data.Length + 15) & ~15; Array.Resize(ref Data, at + size); return at; }
        /// <summary>
        /// Turns a page offset into the pointer the readers follow, e.g. offset 0x40 becomes
        /// 0x50000040.
        /// </summary>
        public ulong P(int at) => 0x50000000UL + (ulong)at;
        public void U64(int at, ulong v) => BinaryPrimitives.WriteUInt64LittleEndian(Data.AsSpan(at), v);
        public void U32(int at, uint v) => BinaryPrimitives.WriteUInt32LittleEndian(Data.AsSpan(at), v);
        public void U16(int at, int v) => BinaryPrimitives.WriteUInt16LittleEndian(Data.AsSpan(at), (ushort)v);
        /// <summary>
        /// Writes one 8-byte pointer for each item offset into a new block and returns that block's
        /// offset, so a count written elsewhere must match items.Length.
        /// </summary>
        public int List(params int[] items) { int at = Add(items.Length * 8); for (int i = 0; i < items.Length; i++) U64(at + i * 8, P(items[i])); return at; }
        public int Bytes(byte[] b) { int at = Add(b.Length); b.CopyTo(Data, at); return at; }
    }

    /// <summary>A drawable at d: a 4x4 texture embedded, one default.sps shader whose DiffuseSampler
    /// it is, and one high-detail triangle of positions (layout GTAV1).</summary>
    private static void Drawable(Page r, int d)
    {
        // The 144-byte texture block; its name pointer at +40 leads to a NUL-terminated string.
        int tex = r.Add(144);
        r.U64(tex + 40, r.P(r.Bytes(Encoding.ASCII.GetBytes("crate_diff\0"))));
        (r.Data[tex + 80], r.Data[tex + 82], r.Data[tex + 86], r.Data[tex + 88], r.Data[tex + 93]) = (4, 4, 16, 21, 1);
        // 64 bytes of pixel data (values 0 to 63), reached through the pointer at +112.
        r.U64(tex + 112, r.P(r.Bytes(Enumerable.Range(0, 64).Select(i => (byte)i).ToArray())));
        // The texture dictionary keeps its count at +56 and its pointer list at +48.
        int dict = r.Add(64);
        r.U16(dict + 56, 1);
        r.U64(dict + 48, r.P(r.List(tex)));
        // This parameter points at the texture and carries the DiffuseSampler hash, which is what
        // makes the embedded texture the shader's diffuse map.
        int pars = r.Add(20);
        r.U64(pars + 8, r.P(tex));
        r.U32(pars + 16, JenkHash.GenHash("DiffuseSampler"));
        int shader = r.Add(48);
        r.U64(shader, r.P(pars));
        (r.Data[shader + 16], r.Data[shader + 20]) = (1, 16);
        r.U32(shader + 8, JenkHash.GenHash("default"));
        r.U32(shader + 24, JenkHash.GenHash("default.sps"));
        // The shader group points at the dictionary (+8) and at a one-shader list (+16, count at
        // +24); the drawable reaches it through its own +16.
        int group = r.Add(64);
        r.U64(group + 8, r.P(dict));
        r.U64(group + 16, r.P(r.List(shader)));
        r.U16(group + 24, 1);
        r.U64(d + 16, r.P(group));
        int layout = r.Add(16);
        r.U32(layout, 1);
        r.U64(layout + 8, 0x7755555555996996);
        // Stride 12 means three floats a vertex, so the nine floats are the three corners (0,0,0),
        // (1,0,0) and (0,1,0); the count of 3 sits at +24 and the layout pointer at +48.
        int vb = r.Add(128);
        r.U16(vb + 8, 12);
        r.U64(vb + 16, r.P(r.Bytes(new float[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 }.SelectMany(BitConverter.GetBytes).ToArray())));
        r.U32(vb + 24, 3);
        r.U64(vb + 48, r.P(layout));
        int ib = r.Add(96);
        r.U32(ib + 8, 3);
        // Three 16-bit little-endian indices, 0, 1 and 2.
        r.U64(ib + 16, r.P(r.Bytes([0, 0, 1, 0, 2, 0])));
        int geometry = r.Add(152);
        r.U64(geometry + 24, r.P(vb));
        r.U64(geometry + 56, r.P(ib));
        // The model holds a one-geometry list (+8, count at +16) and a pointer at +32 to two
        // zeroed bytes.
        int model = r.Add(48);
        r.U64(model + 8, r.P(r.List(geometry)));
        r.U16(model + 16, 1);
        r.U64(model + 32, r.P(r.Add(2)));
        int high = r.Add(16);
        r.U64(high, r.P(r.List(model)));
        r.U16(high + 8, 1);
        // The high-detail model list hangs off the drawable at +80; it is the only detail level
        // set.
        r.U64(d + 80, r.P(high));
    }

    [Fact]
    public void DictionaryAndFragmentKeepTheirEmbeddedTexturesShaderAndGlass()
    {
        var dir = Path.Combine(Path.GetTempPath(), "welreto_tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        // A drawable dictionary: its drawable list at 48 (count at 56), its name hashes at 32 (count at 40).
        var ydd = new Page();
        // Add on an empty page returns 0, so the root is at offset 0 and its fields are written at
        // the absolute offsets 32 to 56.
        int root = ydd.Add(64), item = ydd.Add(208);
        (ydd.Data[40], ydd.Data[56]) = (1, 1);
        ydd.U64(48, ydd.P(ydd.List(item)));
        // The name list holds one 4-byte hash of "crate", in the same order as the drawable list.
        ydd.U64(32, ydd.P(ydd.Bytes(BitConverter.GetBytes(JenkHash.GenHash("crate")))));
        Drawable(ydd, item);
        // A fragment: its drawable at 0x30, and one glass window (count at 0xD9, list at 0xE0).
        var yft = new Page();
        // The fragment root likewise starts at 0, so 0x30, 0xD9 and 0xE0 are its own field
        // offsets.
        root = yft.Add(0x120);
        int frag = yft.Add(336);
        yft.U64(0x30, yft.P(frag));
        yft.Data[0xD9] = 1;
        // One zeroed 112-byte glass window behind a one-pointer list.
        yft.U64(0xE0, yft.P(yft.List(yft.Add(112))));
        Drawable(yft, frag);

        foreach (var (file, page) in new[] { ("crate.ydd", ydd), ("crate.yft", yft) })
        {
            var path = Path.Combine(dir, file);
            // The header version differs with the file type: 162 for the fragment, 165 for the
            // dictionary.
            File.WriteAllBytes(path, ResourceFile.Write(new ResourceHeader(file.EndsWith(".yft") ? 162 : 165, 0, 0), page.Data));
            var model = GtaImporter.Import(path, new() { TextureFolder = Path.Combine(dir, file + "_textures") });

            // Exactly one texture file is written, and the first face's material uses it as its
            // diffuse, so the DiffuseSampler link survives import.
            var written = Assert.Single(model.TexturesWritten);
            Assert.True(File.Exists(written));
            Assert.Equal(written, model.Materials[model.Meshes[0].Mesh.Faces[0].MatId].DiffuseTexture);
            // Only the fragment has glass, so only it carries the warning.
            Assert.Equal(file.EndsWith(".yft"), model.Warnings.Contains("1 breakable glass window(s) are not imported."));
            Assert.Equal($"shader {new MetaHash(JenkHash.GenHash("default"))} verts 3 indices 3 vtype GTAV1 flags 1", GtaInspect.Geometries(path)[0]);
        }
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
        // h = sqrt(0.5) = cos 45° = sin 45°, so (0, 0, h, h) turns 90° about Z, and (0, 0, 0, 1)
        // is no turn.
        float h = MathF.Sqrt(0.5f);
        float[] frames = [0, 0, 0, 1, 0, 0, h, h];
        for (int i = 0; i < frames.Length; i++) F32(0x180 + i * 4, frames[i]);
        U16(0x1A0 + 3 * 2, 4);                                                   // four raw float channels
        for (int slot = 0; slot < 4; slot++) U16(0x1B2 + slot * 2, slot);       // of track 0, slots x, y, z, w
        var ycd = ResourceFile.Write(new ResourceHeader(46, 0x10, 0), d);

        // The name "spin" comes from the clip's "pack:/spin.clip" with its prefix and extension
        // dropped, and the hash comes from the dictionary entry.
        var clip = Assert.Single(YcdIO.Read(ycd, "spin.ycd"));
        Assert.Equal("spin", clip.Name);
        Assert.Equal(0x1234ABCDu, clip.Hash);
        Assert.Equal(1.5f, clip.Duration);
        var track = Assert.Single(clip.Tracks);
        Assert.Equal(4242, (int)track.Bone);
        Assert.Equal(1, (int)track.Track);
        Assert.Equal(new System.Numerics.Vector4(0, 0, 0, 1), track.Values[0]);
        // The angle is 2·acos(w) = 2·acos(0.7071) = 90°, within 0.01 of a degree.
        Assert.Equal(90f, 2f * MathF.Acos(track.Values[^1].W) * 180f / MathF.PI, 0.01f);
    }
}
