using System.IO.Compression;
using WelreTo.Core.Mesh;

namespace WelreTo.Core.Paint;

/// <summary>
/// A whole saved texture set: every channel bake of one map (base colour + AO +
/// cavity + the paintable ORM triple). The editor holds a <see cref="PaintDoc"/> of
/// these for multi-set editing; the live, unsaved layer stack always belongs to
/// the active set, swapped in/out as the tabs change.
/// </summary>
public sealed class PaintDoc
{
    public readonly List<TextureSet> Sets = new();

    /// <summary>Index of the set the live layer stack is editing.</summary>
    public int Active;

    /// <summary>The active set's layer stack (the live, editable one).</summary>
    public TextureSet? Cur => Sets.Count > 0
        ? Sets[Math.Clamp(Active, 0, Sets.Count - 1)] : null;

    public void Save(string path)
    {
        // The deflate stream must close before the file so its final block is flushed; the using
        // declarations dispose in reverse order.
        using var fs = File.Create(path);
        using var ds = new DeflateStream(fs, CompressionLevel.Fastest);
        using var w = new BinaryWriter(ds);
        // The magic is a length-prefixed string, so Load compares it with ReadString rather than
        // raw bytes.
        w.Write("MPDOC1");
        w.Write(Active);
        w.Write(Sets.Count);
        // A null name is written as empty so every set keeps the same record shape for Load.
        foreach (var s in Sets) { w.Write(s.Name ?? ""); s.Write(w); }
    }

    /// <summary>Load a paint file. A whole-document doc (MPDOC1) with more than
    /// one set resolves each set's material via <paramref name="matIdOfSet"/> by
    /// name; a pre-multi-set single-set file (MPNT1/MPNT2) becomes a one-set doc.</summary>
    public static PaintDoc Load(string path, PolyMesh mesh, int aoRays,
        Func<string, int> matIdOfSet, Func<string, int>? altOfSet = null)
    {
        using var fs = File.OpenRead(path);
        using var ds = new DeflateStream(fs, CompressionMode.Decompress);
        using var r = new BinaryReader(ds);
        string magic = r.ReadString();
        var doc = new PaintDoc();
        if (magic is "MPNT1" or "MPNT2")
        {
            doc.Sets.Add(TextureSet.ReadLegacy(r, magic, mesh, aoRays, -1));
            return doc;
        }
        // Anything that is neither the legacy magics nor MPDOC1 is rejected here.
        if (magic != "MPDOC1") throw new InvalidDataException("Not a WelreTo paint file.");
        // Active is stored unchecked; Cur clamps it, so an out-of-range value still picks a real
        // set.
        doc.Active = r.ReadInt32();
        int n = r.ReadInt32();
        for (int i = 0; i < n; i++)
        {
            string name = r.ReadString();
            // Material lookup only runs for multi-set documents; a single set, or a null resolver,
            // gets -1.
            int mat = n > 1 ? matIdOfSet?.Invoke(name) ?? -1 : -1;
            doc.Sets.Add(TextureSet.Read(r, mesh, aoRays, mat, n > 1 ? altOfSet?.Invoke(name) ?? -1 : -1));
        }
        return doc;
    }
}
