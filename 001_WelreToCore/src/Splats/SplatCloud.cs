/*
 * Loads gaussian splat data from .spz, .splat and .ply files into flat per-splat arrays, and
 * writes splat lists back out as .ply or .spz version 2. Load picks one decoder by file extension.
 * Each decoder calls Alloc to size Pos, Rgba and Cov to the splat count, then fills every splat
 * through SetColour and SetGaussian, which turns a scale and a rotation into six covariance
 * values. Load then rejects empty results and calls ComputeBounds, so Min and Max are only
 * meaningful after Load or an explicit ComputeBounds. The writers are static, take tuples of
 * position, scale, rotation, colour and opacity, and never touch the instance arrays.
 */
using System.IO.Compression;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text;

namespace WelreTo.Core.Splats;

/// <summary>
/// Reader for gaussian splats: SPZ files (legacy gzip v1-v3 and v4 zstd),
/// .splat and .ply, plus a writer for .ply and .spz v2 - so an exported .spz
/// can be read back in.
/// </summary>
public sealed class SplatCloud
{
    /// <summary>
    /// Label set by the decoder, such as "SPZ v2" or "PLY (points)"; it stays empty until a decoder
    /// runs.
    /// </summary>
    public string Format = "";
    /// <summary>
    /// Count drives all three arrays: splat i starts at Pos[i*3], Rgba[i*4] and Cov[i*6].
    /// </summary>
    public int Count;
    public float[] Pos;      // x,y,z per splat
    public float[] Rgba;     // r,g,b,a 0..1 per splat (SH dropped: colour only)
    public float[] Cov;      // 6 per splat: xx xy xz yy yz zz
    /// <summary>
    /// Trimmed bounds from ComputeBounds, not the raw extent of every splat.
    /// </summary>
    public Vector3 Min, Max;
    /// <summary>
    /// Rotation for the whole block so the model stands upright at its seat
    /// (the source files are Z-up).
    /// </summary>
    public Quaternion SuggestedRotation = Quaternion.Identity;
    /// <summary>
    /// Point cloud (vertex-only PLY): no gaussians - each "splat" is a fixed
    /// coloured blob whose size comes from the point spacing.
    /// </summary>
    public bool PointCloud;

    /// <summary>
    /// The zeroth spherical-harmonic constant: colour = 0.5 + C0 * dc, so dc = 1 gives about 0.782.
    /// </summary>
    private const float C0 = 0.28209479f;        // SH0 -> colour

    /// <summary>
    /// .spz and .splat are accepted on the extension alone, without reading the file. A .ply has
    /// its header parsed, and any read or parse exception returns false.
    /// </summary>
    public static bool IsSplatFile(string path)
    {
        string ext = Path.GetExtension(path).ToLowerInvariant();
        if (ext == ".spz" || ext == ".splat") return true;
        if (ext != ".ply") return false;
        // A PLY can be a plain point cloud or hold gaussians (scales + dc colour).
        try
        {
            PlyHeader h = ReadPlyHeader(path, out _);
            // A chunk element also counts as a splat file here, but LoadPly then refuses it with a
            // message, so true does not promise that Load succeeds.
            return h.Props.Any(p => p.Name is "scale_0" or "f_dc_0") || h.Elements.Any(e => e.Name == "chunk");
        }
        catch { return false; }
    }

    /// <summary>
    /// .spz and .splat files are read whole into memory, while .ply is streamed. An unknown
    /// extension or a zero splat count throws InvalidDataException.
    /// </summary>
    public static SplatCloud Load(string path)
    {
        string ext = Path.GetExtension(path).ToLowerInvariant();
        SplatCloud c = ext switch
        {
            ".spz" => LoadSpz(File.ReadAllBytes(path)),
            ".splat" => LoadSplat(File.ReadAllBytes(path)),
            ".ply" => LoadPly(path),
            _ => throw new InvalidDataException("Not a splat file: " + Path.GetFileName(path))
        };
        if (c.Count == 0) throw new InvalidDataException("No splat in " + Path.GetFileName(path));
        // Point-cloud PLYs already computed bounds in PointSizes; recomputing from the same
        // positions gives the same result.
        c.ComputeBounds();
        return c;
    }

    /// <summary>
    /// Replaces any earlier arrays, so all per-splat data must be written after this call.
    /// </summary>
    private void Alloc(int n)
    {
        Count = n; Pos = new float[n * 3]; Rgba = new float[n * 4]; Cov = new float[n * 6];
    }

    /// <summary>scale (exp already taken) + rotation quat (w,x,y,z) -> 3D covariance (upper tri xx,xy,xz,yy,yz,zz)</summary>
    private void SetGaussian(int i, float sx, float sy, float sz, float qw, float qx, float qy, float qz)
    {
        // normalise quat
        float ql = MathF.Sqrt(qw * qw + qx * qx + qy * qy + qz * qz);
        // A near-zero quaternion is replaced by the identity, so an all-zero rotation gives an
        // axis-aligned ellipsoid instead of dividing by zero.
        if (ql < 1e-12f) { qw = 1; qx = qy = qz = 0; } else { qw /= ql; qx /= ql; qy /= ql; qz /= ql; }
        // R (columns are scale applied) - standard quat->matrix
        float r00 = 1 - 2 * (qy * qy + qz * qz), r01 = 2 * (qx * qy - qw * qz), r02 = 2 * (qx * qz + qw * qy);
        float r10 = 2 * (qx * qy + qw * qz), r11 = 1 - 2 * (qx * qx + qz * qz), r12 = 2 * (qy * qz - qw * qx);
        float r20 = 2 * (qx * qz - qw * qy), r21 = 2 * (qy * qz + qw * qx), r22 = 1 - 2 * (qx * qx + qy * qy);
        // Entry (a,b) is the sum over k of r_ak * r_bk * s_k². For example, the identity rotation
        // with scales 2,1,1 gives xx=4, yy=1, zz=1 and zero off-diagonals.
        float sx2 = sx * sx, sy2 = sy * sy, sz2 = sz * sz;
        // cov = R S (R S)^T
        int o = i * 6;
        Cov[o + 0] = r00 * r00 * sx2 + r01 * r01 * sy2 + r02 * r02 * sz2;                     // xx
        Cov[o + 1] = r00 * r10 * sx2 + r01 * r11 * sy2 + r02 * r12 * sz2;                     // xy
        Cov[o + 2] = r00 * r20 * sx2 + r01 * r21 * sy2 + r02 * r22 * sz2;                     // xz
        Cov[o + 3] = r10 * r10 * sx2 + r11 * r11 * sy2 + r12 * r12 * sz2;                     // yy
        Cov[o + 4] = r10 * r20 * sx2 + r11 * r21 * sy2 + r12 * r22 * sz2;                     // yz
        Cov[o + 5] = r20 * r20 * sx2 + r21 * r21 * sy2 + r22 * r22 * sz2;                     // zz
    }

    /// <summary>
    /// Clamps each channel into 0..1, so SH-derived colours saturate. For example, dc = 2 gives 0.5
    /// + 0.564 = 1.064, which is stored as 1.
    /// </summary>
    private void SetColour(int i, float r, float g, float b, float a)
    {
        Rgba[i * 4] = Math.Clamp(r, 0, 1); Rgba[i * 4 + 1] = Math.Clamp(g, 0, 1);
        Rgba[i * 4 + 2] = Math.Clamp(b, 0, 1); Rgba[i * 4 + 3] = Math.Clamp(a, 0, 1);
    }

    public void ComputeBounds()
    {
        // An empty cloud gets zero bounds, which also keeps the index math below from running on
        // empty lists.
        if (Count == 0) { Min = Max = Vector3.Zero; return; }
        // Robust extent: only splats that are part of the model. Some splat
        // scans carry far-away floaters (single points 100+ m out) - those must
        // not decide where the model sits or how big it is, or the model lands
        // territory-sized and tiny/invisible. Cut the outer 1% on each axis.
        int step = Math.Max(1, Count / 20000);
        var xs = new List<float>(); var ys = new List<float>(); var zs = new List<float>();
        for (int i = 0; i < Count; i += step) { xs.Add(Pos[i * 3]); ys.Add(Pos[i * 3 + 1]); zs.Add(Pos[i * 3 + 2]); }
        xs.Sort(); ys.Sort(); zs.Sort();
        // For 20000 samples, cut = 200 and hi = 19799. With one sample, hi = max(0, -1) = 0, so
        // both indices are always valid.
        int cut = (int)(xs.Count * 0.01f), hi = Math.Max(cut, (int)(xs.Count * 0.99f) - 1);
        Min = new Vector3(xs[cut], ys[cut], zs[cut]); Max = new Vector3(xs[hi], ys[hi], zs[hi]);
        // Flat or single-point clouds are padded so that every axis has a positive extent of at
        // least 0.001.
        if (Max.X - Min.X < 1e-3f) Max.X = Min.X + 1e-3f;
        if (Max.Y - Min.Y < 1e-3f) Max.Y = Min.Y + 1e-3f;
        if (Max.Z - Min.Z < 1e-3f) Max.Z = Min.Z + 1e-3f;
    }

    /// <summary>One property description: name, type, byte offset in the row (binary), size in bytes.</summary>
    private sealed class PlyProp { public string Name; public string Type; public int Offset; public int Size; }
    /// <summary>
    /// Stride is the byte size of one binary row, or -1 once a list property appears, because list
    /// rows have no fixed length.
    /// </summary>
    private sealed class PlyElement { public string Name; public int Count; public int Stride; public List<PlyProp> Props = new(); }
    /// <summary>
    /// Only the vertex element's properties are exposed; the result is empty when there is no
    /// vertex element.
    /// </summary>
    private sealed class PlyHeader { public string Format; public List<PlyElement> Elements = new(); public IEnumerable<PlyProp> Props => Elements.FirstOrDefault(e => e.Name == "vertex")?.Props ?? Enumerable.Empty<PlyProp>(); }

    /// <summary>
    /// Any unknown scalar type throws, so a header using one fails to parse and IsSplatFile returns
    /// false.
    /// </summary>
    private static int TypeSize(string t) => t switch
    {
        "char" or "int8" or "uchar" or "uint8" => 1,
        "short" or "int16" or "ushort" or "uint16" => 2,
        "int" or "int32" or "uint" or "uint32" or "float" or "float32" => 4,
        "double" or "float64" => 8,
        _ => throw new InvalidDataException("PLY type not supported: " + t)
    };

    /// <summary>Reads the PLY header up to end_header - element by element, with their properties in order.</summary>
    private static PlyHeader ReadPlyHeader(string path, out long dataStart)
    {
        // Reads one byte at a time so that dataStart, the count of bytes consumed through the
        // newline after end_header, is exactly the offset of the first data byte.
        using var fs = File.OpenRead(path);
        PlyHeader h = new();
        int b; long read = 0;
        var line = new StringBuilder();
        while ((b = fs.ReadByte()) >= 0)
        {
            read++;
            if (b == '\n')
            {
                string ln = line.ToString().Trim(); line.Clear();
                // When the fourth byte ends a line, that line must be "ply".
                if (read == 4 && ln != "ply") throw new InvalidDataException("Not a PLY file.");
                var tok = ln.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Blank lines are skipped. Comment and obj_info lines match no branch and are
                // ignored.
                if (tok.Length == 0) continue;
                if (tok[0] == "format") h.Format = tok[1];
                else if (tok[0] == "element") h.Elements.Add(new PlyElement { Name = tok[1], Count = int.Parse(tok[2]) });
                else if (tok[0] == "property" && h.Elements.Count > 0)
                {
                    var el = h.Elements[^1];
                    // For a list, the name is the last token. Later properties in the element get
                    // offset 0 because the stride is negative, and the binary loader refuses such
                    // elements.
                    if (tok[1] == "list") { el.Props.Add(new PlyProp { Name = tok[^1], Type = "list" }); el.Stride = -1; continue; }
                    int sz = TypeSize(tok[1]);
                    // For example, float x, y and z give offsets 0, 4 and 8 and a stride of 12.
                    el.Props.Add(new PlyProp { Name = tok[2], Type = tok[1], Offset = el.Stride < 0 ? 0 : el.Stride, Size = sz });
                    if (el.Stride >= 0) el.Stride += sz;
                }
                else if (tok[0] == "end_header") { dataStart = read; return h; }
                // Gives up after 1 MiB of header without end_header and falls through to the
                // throw.
                if (read > 1 << 20) break;
            }
            else if (b != '\r') line.Append((char)b);
        }
        throw new InvalidDataException("PLY header not found.");
    }

    /// <summary>One scalar as float - whatever the file's own type is.</summary>
    private static float ReadAs(ReadOnlySpan<byte> row, PlyProp p) => p.Type switch
    {
        "float" or "float32" => BitConverter.ToSingle(row.Slice(p.Offset, 4)),
        "float64" or "double" => (float)BitConverter.ToDouble(row.Slice(p.Offset, 8)),
        "uchar" or "uint8" => row[p.Offset],
        "char" or "int8" => (sbyte)row[p.Offset],
        "ushort" or "uint16" => BitConverter.ToUInt16(row.Slice(p.Offset, 2)),
        "short" or "int16" => BitConverter.ToInt16(row.Slice(p.Offset, 2)),
        "uint32" or "uint" => BitConverter.ToUInt32(row.Slice(p.Offset, 4)),
        _ => BitConverter.ToInt32(row.Slice(p.Offset, 4))
    };

    private static SplatCloud LoadPly(string path)
    {
        PlyHeader h = ReadPlyHeader(path, out long dataStart);
        // A chunk element marks the compressed layout, which this reader refuses.
        if (h.Elements.Any(e => e.Name == "chunk"))
            throw new InvalidDataException("This is a compressed PLY (SuperSplat). Save it as a normal .ply or as .spz, then import it.");
        PlyElement ve = h.Elements.FirstOrDefault(e => e.Name == "vertex") ?? throw new InvalidDataException("The PLY has no vertex element.");
        // Rows are read straight from dataStart, so any non-empty element before vertex is
        // refused.
        if (h.Elements.TakeWhile(e => e != ve).Any(e => e.Count > 0))
            throw new InvalidDataException("PLY layout not supported (vertex must come first).");

        // Looks a vertex property up by name and returns null when it is absent; Fill's reader
        // then yields 0 for it.
        PlyProp P(string n) => h.Props.FirstOrDefault(p => p.Name == n);
        var pX = P("x"); var pY = P("y"); var pZ = P("z");
        if (pX == null || pY == null || pZ == null) throw new InvalidDataException("The PLY has no x / y / z.");

        // Both scale_0 and rot_0 are needed for gaussians; a file with f_dc but no scales loads as
        // points.
        bool gauss = P("scale_0") != null && P("rot_0") != null;
        if (ve.Count < 0) throw new InvalidDataException("PLY vertex count is damaged.");
        // Only binary files with a fixed stride can be size-checked. For example, 1000 vertices of
        // 56 bytes need 56000 bytes after the header.
        if (h.Format == "binary_little_endian" && ve.Stride > 0 &&
            (long)ve.Count * ve.Stride > new FileInfo(path).Length - dataStart)
            throw new InvalidDataException("PLY file is cut short.");
        var o = new SplatCloud
        {
            Format = gauss ? "PLY (3D Gaussian splats)" : "PLY (points)",
            PointCloud = !gauss
        };
        o.Alloc(ve.Count);
        // Z-up source: tilt by -90 degrees around X.
        o.SuggestedRotation = Quaternion.CreateFromAxisAngle(Vector3.UnitX, -MathF.PI / 2f);

        var dc0 = P("f_dc_0"); var dc1 = P("f_dc_1"); var dc2 = P("f_dc_2"); var op = P("opacity");
        var s0 = P("scale_0"); var s1 = P("scale_1"); var s2 = P("scale_2");
        var r0 = P("rot_0"); var r1 = P("rot_1"); var r2 = P("rot_2"); var r3 = P("rot_3");
        var red = P("red") ?? P("r"); var green = P("green") ?? P("g"); var blue = P("blue") ?? P("b");
        // Float colour properties are taken as 0..1, and integer ones are divided by 255, so uchar
        // 255 becomes 1.
        float colScale = red != null && red.Type is "float" or "float32" or "double" ? 1f : 1f / 255f;

        bool ascii = h.Format == "ascii";
        if (!ascii && h.Format != "binary_little_endian")
            throw new InvalidDataException("PLY format not supported: " + h.Format);

        using var fs = File.OpenRead(path);
        fs.Position = dataStart;
        // ASCII values are matched to properties by column order. Missing tokens or lines stay 0,
        // and a malformed number makes float.Parse throw.
        if (ascii)
        {
            using var sr = new StreamReader(fs);
            var cul = System.Globalization.CultureInfo.InvariantCulture;
            // ASCII: read floats per line instead.
            for (int i = 0; i < ve.Count; i++)
            {
                string ln = sr.ReadLine() ?? "";
                var tok = ln.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var vals = new float[ve.Props.Count];
                for (int k = 0; k < vals.Length && k < tok.Length; k++)
                    vals[k] = float.Parse(tok[k], cul);
                // IndexOf maps a property to its column in the vertex property list.
                o.Fill(i, p => p == null ? 0f : vals[ve.Props.IndexOf(p)], pX, pY, pZ, gauss, dc0, dc1, dc2, op, s0, s1, s2, r0, r1, r2, r3, red, green, blue, colScale);
            }
        }
        else
        {
            // Rejects list properties (stride -1) and an element with no properties (stride 0).
            if (ve.Stride <= 0) throw new InvalidDataException("PLY vertex with a list property is not supported.");
            int stride = ve.Stride;
            // Reads up to 65536 rows per pass; with 56-byte rows the buffer is about 3.7 MB.
            const int chunk = 65536;
            byte[] buf = new byte[stride * chunk];
            for (int done = 0; done < ve.Count;)
            {
                int n = Math.Min(chunk, ve.Count - done);
                // ReadExactly throws if the file ends before the expected rows, which covers
                // formats the size check above skipped.
                fs.ReadExactly(buf, 0, n * stride);
                for (int k = 0; k < n; k++)
                {
                    int rowStart = k * stride;
                    // rowStart is a fresh variable per row, so each lambda slices its own row out
                    // of the shared buffer.
                    o.Fill(done + k,
                        p => p == null ? 0f : ReadAs(buf.AsSpan(rowStart, stride), p),
                        pX, pY, pZ, gauss, dc0, dc1, dc2, op, s0, s1, s2, r0, r1, r2, r3, red, green, blue, colScale);
                }
                done += n;
            }
        }
        // Blob sizes depend on the bounds of all positions, so they can only be set after every
        // row has been read.
        if (!gauss) o.PointSizes();
        return o;
    }

    /// <summary>
    /// Shared by the ASCII and binary paths; V hides how a property value is read from the current
    /// row.
    /// </summary>
    private void Fill(int i, Func<PlyProp, float> V, PlyProp pX, PlyProp pY, PlyProp pZ,
        bool gauss, PlyProp dc0, PlyProp dc1, PlyProp dc2, PlyProp op,
        PlyProp s0, PlyProp s1, PlyProp s2, PlyProp r0, PlyProp r1, PlyProp r2, PlyProp r3,
        PlyProp red, PlyProp green, PlyProp blue, float colScale)
    {
        Pos[i * 3] = V(pX); Pos[i * 3 + 1] = V(pY); Pos[i * 3 + 2] = V(pZ);
        if (gauss)
        {
            float R, G, B;
            // f_dc values take precedence over red/green/blue, and with neither present the splat
            // is light grey (0.8).
            if (dc0 != null) { R = 0.5f + C0 * V(dc0); G = 0.5f + C0 * V(dc1); B = 0.5f + C0 * V(dc2); }
            else if (red != null) { R = V(red) * colScale; G = V(green) * colScale; B = V(blue) * colScale; }
            else { R = G = B = 0.8f; }
            // Opacity is stored as a logit: 0 becomes 0.5. Without an opacity property the splat
            // is fully opaque.
            SetColour(i, R, G, B, op != null ? Sigmoid(V(op)) : 1f);
            // Scales are stored as logs, so exp recovers them. rot_0 is passed as w.
            SetGaussian(i, MathF.Exp(V(s0)), MathF.Exp(V(s1)), MathF.Exp(V(s2)), V(r0), V(r1), V(r2), V(r3));
        }
        else
        {
            // Point colours are always fully opaque.
            if (red != null) SetColour(i, V(red) * colScale, V(green) * colScale, V(blue) * colScale, 1f);
            else SetColour(i, 0.8f, 0.8f, 0.8f, 1f);
        }
    }

    /// <summary>
    /// A point cloud has no gaussian extent - give every point a blob sized to
    /// the average spacing, so the cloud reads as solid instead of dust.
    /// </summary>
    private void PointSizes()
    {
        // Spacing is the cube root of volume per point. For example, a 10×10×10 box with 1,000,000
        // points gives spacing 0.1 and a blob of 0.06.
        ComputeBounds();
        var size = Max - Min;
        float volume = MathF.Max(size.X * size.Y * size.Z, 1e-6f);
        float spacing = MathF.Cbrt(volume / Math.Max(Count, 1));
        float blob = MathF.Max(spacing * 0.6f, 0.0001f);
        for (int i = 0; i < Count; i++) SetGaussian(i, blob, blob, blob, 1, 0, 0, 0);
    }

    /// <summary>
    /// Maps a logit to 0..1.
    /// </summary>
    private static float Sigmoid(float x) => 1f / (1f + MathF.Exp(-x));

    // ---------------- .splat (antimatter15 format) ----------------
    // 32 bytes/splat: pos float3, scale float3, rgba u8x4 (already colour+opacity), rot u8x4

    private static SplatCloud LoadSplat(byte[] d)
    {
        // Any trailing partial row is ignored by the integer division.
        const int rowBytes = 32;
        int n = d.Length / rowBytes;
        var o = new SplatCloud { Format = ".splat" };
        o.Alloc(n);
        o.SuggestedRotation = Quaternion.CreateFromAxisAngle(Vector3.UnitX, -MathF.PI / 2f);   // Z-up source
        for (int i = 0; i < n; i++)
        {
            int p = i * rowBytes;
            o.Pos[i * 3] = BitConverter.ToSingle(d, p + 0);
            o.Pos[i * 3 + 1] = BitConverter.ToSingle(d, p + 4);
            o.Pos[i * 3 + 2] = BitConverter.ToSingle(d, p + 8);
            // .splat scales are linear, so they are passed straight through without exp.
            float sx = BitConverter.ToSingle(d, p + 12), sy = BitConverter.ToSingle(d, p + 16), sz = BitConverter.ToSingle(d, p + 20);
            o.SetColour(i, d[p + 24] / 255f, d[p + 25] / 255f, d[p + 26] / 255f, d[p + 27] / 255f);
            // Byte 28 is w and bytes 29-31 are x, y, z, each mapped by (b-128)/128, so 128 becomes
            // 0 and 255 becomes about 0.99. SetGaussian renormalises the result.
            var q = new Quaternion((d[p + 29] - 128) / 128f, (d[p + 30] - 128) / 128f, (d[p + 31] - 128) / 128f, (d[p + 28] - 128) / 128f);
            o.SetGaussian(i, sx, sy, sz, q.W, q.X, q.Y, q.Z);
        }
        return o;
    }

    // ---------------- .spz (niantic-labs/spz: legacy v1-v3 gzip, or v4 zstd) ----------------

    private static SplatCloud LoadSpz(byte[] file)
    {
        // Legacy files are gzip as a whole; v4 starts with "NGSP".
        if (file.Length >= 2 && file[0] == 0x1F && file[1] == 0x8B)
        {
            // The gzip magic 1F 8B means the whole file is compressed, so it is inflated and
            // parsed as the legacy layout.
            using var gz = new GZipStream(new MemoryStream(file), CompressionMode.Decompress);
            using var ms = new MemoryStream();
            gz.CopyTo(ms);
            return SpzLegacy(ms.ToArray());
        }
        // The magic value reads as "NGSP" in little-endian. Uncompressed files with a version
        // below 4 also go to the legacy parser.
        if (file.Length < 16 || BitConverter.ToUInt32(file, 0) != 0x5053474E)
            throw new InvalidDataException("Not an SPZ file.");
        uint v = BitConverter.ToUInt32(file, 4);
        return v >= 4 ? SpzV4(file) : SpzLegacy(file);
    }

    private static SplatCloud SpzLegacy(byte[] d)
    {
        // The header is 16 bytes: magic, version, count, the SH degree at byte 12 and the fraction
        // bits at byte 13.
        if (d.Length < 16 || BitConverter.ToUInt32(d, 0) != 0x5053474E) throw new InvalidDataException("Not an SPZ file.");
        int version = (int)BitConverter.ToUInt32(d, 4);
        int n = (int)BitConverter.ToUInt32(d, 8);
        int shDeg = d[12];
        int frac = d[13];
        if (version < 1 || version > 3) throw new InvalidDataException("SPZ version " + version + " is not supported.");

        // Positions take 6 bytes in v1 (three halves) and 9 bytes later (three 24-bit values). The
        // 7 is 1 alpha byte, 3 colour bytes and 3 scale bytes. For example, v2 with n=1000 needs
        // 16 + 19000 bytes.
        int posSize = version == 1 ? 6 : 9;
        int rotSize = version >= 3 ? 4 : 3;
        if (n < 0 || 16L + (long)n * (posSize + 7 + rotSize) > d.Length) throw new InvalidDataException("SPZ file is cut short.");
        // Each attribute is stored for all splats before the next one begins. Any bytes after the
        // rotations are ignored.
        int off = 16;
        var pos = new ArraySegment<byte>(d, off, n * posSize); off += n * posSize;
        var alpha = new ArraySegment<byte>(d, off, n); off += n;
        var col = new ArraySegment<byte>(d, off, n * 3); off += n * 3;
        var scl = new ArraySegment<byte>(d, off, n * 3); off += n * 3;
        if (off + n * rotSize > d.Length) throw new InvalidDataException("SPZ file is cut short.");
        var rot = new ArraySegment<byte>(d, off, n * rotSize);
        return SpzDecode(n, version, frac, pos, alpha, col, scl, rot, rotSize, shDeg);
    }

    // v4: a header, a table of contents (compressed and raw size per stream) and,
    // after it, the positions / alphas / colours / scales / rotations as separate zstd streams.
    private static SplatCloud SpzV4(byte[] f)
    {
        // Uses the same header offsets as the legacy layout, plus the stream count at byte 15 and
        // the table offset at byte 16.
        int n = (int)BitConverter.ToUInt32(f, 8);
        int shDeg = f[12];
        int frac = f[13];
        int streams = f[15];
        long tableOff = BitConverter.ToUInt32(f, 16);
        // Each table entry is 16 bytes: the compressed size, then the raw size, both as int64.
        if (tableOff <= 0 || tableOff + streams * 16L > f.Length) throw new InvalidDataException("SPZ v4 table of contents is damaged.");
        if (n < 0) throw new InvalidDataException("SPZ v4 splat count is damaged.");

        var bufs = new List<byte[]>();
        // The compressed streams follow the table back to back, so p advances by each stream's
        // compressed size.
        long p = tableOff + streams * 16L;
        using var dz = new ZstdSharp.Decompressor();
        for (int i = 0; i < streams; i++)
        {
            long sz = BitConverter.ToInt64(f, (int)(tableOff + i * 16));
            long uz = BitConverter.ToInt64(f, (int)(tableOff + i * 16 + 8));
            if (sz < 0 || p + sz > f.Length) throw new InvalidDataException("SPZ v4 stream is cut short.");
            if (uz < 0 || uz > int.MaxValue) throw new InvalidDataException("SPZ v4 stream has the wrong size.");
            // Each stream is decompressed to at most uz bytes and must come out at exactly uz
            // bytes.
            var buf = dz.Unwrap(new ReadOnlySpan<byte>(f, (int)p, (int)sz), (int)uz).ToArray();
            if (buf.Length != uz) throw new InvalidDataException("SPZ v4 stream has the wrong size.");
            bufs.Add(buf);
            p += sz;
        }
        // Only the first five streams are used, in the order positions, alphas, colours, scales,
        // rotations. v4 always uses 9-byte positions and 4-byte rotations.
        if (bufs.Count < 5) throw new InvalidDataException("SPZ v4 file has " + bufs.Count + " streams (5 needed).");
        if (bufs[0].Length < (long)n * 9 || bufs[1].Length < n || bufs[2].Length < (long)n * 3 ||
            bufs[3].Length < (long)n * 3 || bufs[4].Length < (long)n * 4)
            throw new InvalidDataException("SPZ v4 file is cut short.");
        return SpzDecode(n, 4, frac, bufs[0], bufs[1], bufs[2], bufs[3], bufs[4], 4, shDeg);
    }

    /// <summary>The decoding both legacy files and v4 share: splats + colours + scales + rotations.</summary>
    private static SplatCloud SpzDecode(int n, int version, int frac, ArraySegment<byte> pos, ArraySegment<byte> alpha,
                                        ArraySegment<byte> col, ArraySegment<byte> scl, ArraySegment<byte> rot, int rotSize, int shDeg)
    {
        var o = new SplatCloud { Format = $"SPZ v{version}" };
        o.Alloc(n);
        // Tilts by a positive quarter turn about X, where the PLY and .splat loaders use a
        // negative one.
        o.SuggestedRotation = Quaternion.CreateFromAxisAngle(Vector3.UnitX, MathF.PI / 2f);   // SPZ is Z-up
        // 2^-frac: frac 12 gives 1/4096.
        float scale = 1f / (1 << frac);
        for (int i = 0; i < n; i++)
        {
            for (int c = 0; c < 3; c++)
            {
                if (version == 1)
                {
                    // v1: half floats (24-bit fixed point in v2+).
                    o.Pos[i * 3 + c] = (float)BitConverter.ToHalf(pos.Array, pos.Offset + i * 6 + c * 2);
                }
                else
                {
                    int po = pos.Offset + i * 9 + c * 3;
                    // 24-bit little-endian, sign-extended from bit 23. For example, bytes 00 F0 FF
                    // give -4096, which is -1.0 at frac 12.
                    int v = pos.Array[po] | (pos.Array[po + 1] << 8) | (pos.Array[po + 2] << 16);
                    if ((v & 0x800000) != 0) v |= unchecked((int)0xFF000000);
                    o.Pos[i * 3 + c] = v * scale;
                }
            }
            // Undoes the byte coding dc = (b/255 - 0.5)/0.15, then applies the SH colour formula.
            // Byte 128 gives about 0.504, and byte 255 gives 1.44, which is clamped to 1.
            float r = 0.5f + C0 * (((col[i * 3 + 0] / 255f) - 0.5f) / 0.15f);
            float g = 0.5f + C0 * (((col[i * 3 + 1] / 255f) - 0.5f) / 0.15f);
            float b = 0.5f + C0 * (((col[i * 3 + 2] / 255f) - 0.5f) / 0.15f);
            o.SetColour(i, r, g, b, alpha[i] / 255f);
            // Scale byte b becomes exp(b/16 - 10): 160 gives 1, and 0 gives about 4.5e-5.
            float sx = MathF.Exp(scl[i * 3 + 0] / 16f - 10f), sy = MathF.Exp(scl[i * 3 + 1] / 16f - 10f), sz = MathF.Exp(scl[i * 3 + 2] / 16f - 10f);
            float qx, qy, qz, qw;
            if (rotSize == 3)
            {
                // Three bytes hold x, y and z in -1..1; w is rebuilt as the non-negative root,
                // which is why the writer flips quaternions to w ≥ 0.
                qx = rot[i * 3 + 0] / 127.5f - 1f; qy = rot[i * 3 + 1] / 127.5f - 1f; qz = rot[i * 3 + 2] / 127.5f - 1f;
                qw = MathF.Sqrt(MathF.Max(0f, 1f - qx * qx - qy * qy - qz * qz));
            }
            else
            {
                // Smallest-three coding: the top 2 bits give the index of the largest component,
                // and the lower 30 bits hold three 10-bit fields, each a 9-bit magnitude plus a
                // sign bit.
                uint e = (uint)(rot[i * 4 + 0] | (rot[i * 4 + 1] << 8) | (rot[i * 4 + 2] << 16) | (rot[i * 4 + 3] << 24));
                int largest = (int)(e >> 30);
                Span<float> comp = stackalloc float[4];
                const float cMax = 0.70710677f, mask = 511f;
                float sumSq = 0;
                // Fields are taken from the lowest bits upward, so the lowest field belongs to the
                // highest remaining index.
                for (int k = 3; k >= 0; k--)
                {
                    if (k == largest) continue;
                    uint mag = e & 0x1FFu, signBit = (e >> 9) & 1u;
                    e >>= 10;
                    // Magnitudes are scaled to at most 1/√2, the largest value a non-largest
                    // component of a unit quaternion can have.
                    float val = cMax * mag / mask;
                    if (signBit != 0) val = -val;
                    comp[k] = val;
                    sumSq += val * val;
                }
                // The largest component is rebuilt from unit length and is always non-negative.
                comp[largest] = MathF.Sqrt(MathF.Max(0f, 1f - sumSq));
                // Component order is x, y, z, w.
                qx = comp[0]; qy = comp[1]; qz = comp[2]; qw = comp[3];
            }
            o.SetGaussian(i, sx, sy, sz, qw, qx, qy, qz);
        }
        return o;
    }

    // ---------------- writers ----------------
    /// <summary>
    /// .ply - a normal, non-compressed PLY of gaussian splats (colour as
    /// base colours, opacity as logit, scales as log, rotation as-is).
    /// </summary>
    public static void WritePly(string path, IList<(System.Numerics.Vector3 pos, System.Numerics.Vector3 scale, System.Numerics.Quaternion rot, System.Numerics.Vector3 color, float opacity)> splats)
    {
        // Writes 14 float properties, giving 56-byte rows. scale_0 and rot_0 are present, so
        // LoadPly reads the file back as gaussians.
        using var fs = File.Create(path);
        string header = "ply\nformat binary_little_endian 1.0\nelement vertex " + splats.Count + "\n" +
            string.Concat(new[] { "x", "y", "z", "f_dc_0", "f_dc_1", "f_dc_2", "opacity", "scale_0", "scale_1", "scale_2", "rot_0", "rot_1", "rot_2", "rot_3" }.Select(p => $"property float {p}\n")) +
            "end_header\n";
        byte[] hb = Encoding.ASCII.GetBytes(header);
        fs.Write(hb, 0, hb.Length);
        // BinaryWriter writes little-endian, which matches the header.
        using var bw = new BinaryWriter(fs);
        foreach (var sp in splats)
        {
            bw.Write(sp.pos.X); bw.Write(sp.pos.Y); bw.Write(sp.pos.Z);
            // Inverts colour = 0.5 + C0 * dc: colour 1 becomes about 1.773.
            bw.Write((sp.color.X - 0.5f) / C0); bw.Write((sp.color.Y - 0.5f) / C0); bw.Write((sp.color.Z - 0.5f) / C0);
            // Clamping keeps the logit finite: 1e-4 becomes about -9.21.
            float o = Math.Clamp(sp.opacity, 1e-4f, 1 - 1e-4f);
            bw.Write(MathF.Log(o / (1 - o)));
            // Logs invert the exp that Fill applies on load.
            bw.Write(MathF.Log(sp.scale.X)); bw.Write(MathF.Log(sp.scale.Y)); bw.Write(MathF.Log(sp.scale.Z));
            // w goes first because Fill passes rot_0 as w.
            bw.Write(sp.rot.W); bw.Write(sp.rot.X); bw.Write(sp.rot.Y); bw.Write(sp.rot.Z);
        }
    }

    /// <summary>
    /// .spz - v2 gzip, 24-bit positions + first-three quaternion, so the
    /// exported file can be read back in.
    /// </summary>
    public static void WriteSpzV2(string path, IList<(System.Numerics.Vector3 pos, System.Numerics.Vector3 scale, System.Numerics.Quaternion rot, System.Numerics.Vector3 color, float opacity)> splats, int fracBits = 12)
    {
        // The whole file is built in memory and then gzipped, which is the form LoadSpz recognises
        // by 1F 8B.
        var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);
        bw.Write(0x5053474Eu);                // NGSP
        bw.Write(2u);                         // version
        bw.Write((uint)splats.Count);
        bw.Write((byte)0);                    // no spherical harmonics
        bw.Write((byte)fracBits);
        // Two zero bytes pad the header to the 16 bytes the reader expects.
        bw.Write((byte)0); bw.Write((byte)0);
        foreach (var sp in splats)
        {
            foreach (float v in new[] { sp.pos.X, sp.pos.Y, sp.pos.Z })
            {
                // Fixed point: 1.5 at 12 bits is 6144, written as 00 18 00. Only the low 24 bits
                // are written, so at 12 bits values beyond ±2048 lose their high bits.
                int i = (int)MathF.Round(v * (1 << fracBits));
                bw.Write((byte)(i & 0xFF)); bw.Write((byte)((i >> 8) & 0xFF)); bw.Write((byte)((i >> 16) & 0xFF));
            }
        }
        // Alpha is stored linearly in 0..255, not as a logit.
        foreach (var sp in splats) bw.Write((byte)Math.Clamp((int)MathF.Round(sp.opacity * 255), 0, 255));
        foreach (var sp in splats)
            foreach (float v in new[] { sp.color.X, sp.color.Y, sp.color.Z })
                bw.Write((byte)Math.Clamp((int)MathF.Round((((v - 0.5f) / C0) * 0.15f + 0.5f) * 255), 0, 255));
        foreach (var sp in splats)
            foreach (float v in new[] { sp.scale.X, sp.scale.Y, sp.scale.Z })
                bw.Write((byte)Math.Clamp((int)MathF.Round((MathF.Log(v) + 10f) * 16), 0, 255));
        foreach (var sp in splats)
        {
            // The decoder rebuilds w as a positive root, and q and -q are the same rotation, so
            // the quaternion is flipped to w ≥ 0.
            var q = System.Numerics.Quaternion.Normalize(sp.rot);
            if (q.W < 0) q = -q;
            // (v+1)*127.5 matches the decoder's b/127.5 - 1.
            foreach (float v in new[] { q.X, q.Y, q.Z })
                bw.Write((byte)Math.Clamp((int)MathF.Round((v + 1) * 127.5f), 0, 255));
        }
        // Flushes so that ToArray sees every byte written.
        bw.Flush();
        // Disposing the GZipStream also closes the file stream it wraps.
        using var gz = new GZipStream(File.Create(path), CompressionLevel.Optimal);
        gz.Write(ms.ToArray());
    }
}
