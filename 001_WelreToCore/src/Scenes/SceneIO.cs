using System.Globalization;
using System.IO.Compression;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using WelreTo.Core.Gta;
using WelreTo.Core.Mesh;

namespace WelreTo.Core.Scenes;

/// <summary>
/// Saves and loads a scene together with everything that belongs to it: ground
/// plan, animation, materials and project settings, so there is only one file format.
///
/// v2 packs each mesh as the raw bytes of its arrays, one per column.
/// SceneIO still reads v1, which holds one object per face.
/// </summary>
public static class SceneIO
{
    // ---------- sections ----------

    /// <summary>
    /// Materials keep their ids and objects reference them, so a renumbered
    /// file would silently point at the wrong colour.
    /// </summary>
    private sealed class SceneDto
    {
        /// <summary>
        /// The loader checks this marker before reading anything else.
        /// </summary>
        public string Format { get; set; } = "WelreTo";
        public int Version { get; set; } = 2;
        /// <summary>
        /// These counters are kept so that new objects and materials made after loading don't reuse
        /// saved ids.
        /// </summary>
        public int NextObjectId { get; set; }
        public int NextMaterialId { get; set; }
        public float[]? GtaOrigin { get; set; }
        public List<string>? Folders { get; set; }
        public Tools.RoomPlanData? Plan { get; set; }
        public List<MatDto>? Materials { get; set; }
        public List<ObjDto>? Objects { get; set; }
        public GtaProjectSettings? Gta { get; set; }
        public Anim.SceneAnim? Anim { get; set; }
    }

    /// <summary>One face as v1 wrote it, arrays and all.</summary>
    private sealed class FaceDto
    {
        public int[]? V { get; set; }
        public float[]? UV { get; set; }
        public float[]? C { get; set; }
        public float[]? C1 { get; set; }
        public int M { get; set; }
        public uint S { get; set; }
    }

    /// <summary>
    /// One object's mesh. v2 is the column layout, v1 files carry a list of
    /// face objects instead. Each array is stored as its raw bytes, so
    /// reading them back needs no parsing.
    /// </summary>
    private sealed class MeshDto
    {
        // v1: one flat float array and one object per face.
        public float[]? V { get; set; }
        public List<FaceDto>? F { get; set; }

        // v2: the raw bytes of one array each, base64 in JSON.
        public byte[]? Vb { get; set; }
        public byte[]? Nb { get; set; }
        public byte[]? Ib { get; set; }
        public byte[]? Mb { get; set; }
        public byte[]? Sb { get; set; }
        public byte[]? Tb { get; set; }
        public byte[]? Cb { get; set; }
        /// <summary>One byte per face, 1 where the face actually has a second colour.</summary>
        public byte[]? C1f { get; set; }
        public byte[]? C1b { get; set; }
        /// <summary>One byte per face, 1 where the face actually has UV1.</summary>
        public byte[]? U1f { get; set; }
        public byte[]? U1b { get; set; }
    }

    private sealed class ObjDto
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public float[]? Pos { get; set; }
        public float[]? Rot { get; set; }
        public float[]? Scale { get; set; }
        public float[]? Wire { get; set; }
        public bool Hidden { get; set; }
        public bool Frozen { get; set; }
        public string? Folder { get; set; }
        public int? Parent { get; set; }
        public string? Type { get; set; }
        public MeshDto? Mesh { get; set; }
        public List<Modifiers.Modifier>? Modifiers { get; set; }
        public GtaInfo? Gta { get; set; }
        public string? Tripo { get; set; }
        public string? PaintFile { get; set; }
        public string? Splat { get; set; }
        public SplatLook? SplatLook { get; set; }
        public string? Inst { get; set; }
        /// <summary>
        /// On an instance, the id of the object that holds its mesh. The instance
        /// has no verts of its own and gets the source's on the way in.
        /// Null on an object with its own mesh.
        /// </summary>
        public int? MeshOf { get; set; }
        public ShapeData? Shape { get; set; }
        /// <summary>Present only on a skeleton bone, holds its length.</summary>
        public float? Bone { get; set; }
    }

    private sealed class MatDto
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public string? Shader { get; set; }
        public string? Diffuse { get; set; }
        public string? Bump { get; set; }
        public string? Spec { get; set; }
        public string? Detail { get; set; }
        /// <summary>Diffuse textures of the blended layers.</summary>
        public string[]? Layers { get; set; }
        /// <summary>Bump textures of the blended layers.</summary>
        public string[]? LayerBumps { get; set; }
        public float Bumpiness { get; set; }
        public float SpecIntensity { get; set; }
        public float SpecFalloff { get; set; }
        public float SpecFresnel { get; set; }
        public float[]? SpecMask { get; set; }
        public float Emissive { get; set; }
        public float[]? DetailSettings { get; set; }
        public float[]? Colour { get; set; }
        /// <summary>The lookup texture.</summary>
        public string? Lookup { get; set; }
        /// <summary>The tint texture.</summary>
        public string? Tint { get; set; }
        /// <summary>The height map.</summary>
        public string? Height { get; set; }
        /// <summary>Scale and bias of that height map.</summary>
        public float[]? HeightSB { get; set; }
        /// <summary>Height maps of the blended layers.</summary>
        public string[]? LayerHeights { get; set; }
        /// <summary>Height scale of each layer.</summary>
        public float[]? LayerHeightScale { get; set; }
        public float[]? LayerHeightBias { get; set; }
        public bool ShadowOnly { get; set; }
    }

    private static float[] A(Vector3 v) => new[] { v.X, v.Y, v.Z };
    private static float[] A(Vector4 v) => new[] { v.X, v.Y, v.Z, v.W };
    /// <summary>
    /// An array given here needs at least three entries, and V4 needs four. A shorter one throws.
    /// </summary>
    private static Vector3 V3(float[]? a) => a != null ? new Vector3(a[0], a[1], a[2]) : Vector3.Zero;
    private static Vector4 V4(float[]? a) => a != null ? new Vector4(a[0], a[1], a[2], a[3]) : Vector4.Zero;

    /// <summary>Serializes a scene to JSON text.</summary>
    public static string ToJson(Scene s) =>
        JsonSerializer.Serialize(BuildDto(s), jsonOptions);

    private static SceneDto BuildDto(Scene s)
    {
        // Instances of a group share the mesh of the group's first object, so
        // we don't write that mesh twice. An object with a pending modifier
        // edit gets a mesh of its own, so it's written out in full.
        var firstOfInst = new Dictionary<string, SceneObject>();
        // TryAdd keeps the first object of each key in scene order. On load that object must come
        // before its instances only for the mesh to exist; the links are resolved after all
        // objects are read.
        foreach (var o in s.Objects)
            if (o.InstanceKey != null)
                firstOfInst.TryAdd(o.InstanceKey, o);

        return new SceneDto
        {
            NextObjectId = s.NextObjectId,
            NextMaterialId = s.NextMaterialId,
            GtaOrigin = A(s.GtaOrigin),
            Gta = s.Gta,
            Folders = s.Folders.Count > 0 ? s.Folders : null,
            Plan = s.Plan?.Rooms.Count > 0 ? s.Plan : null,
            Anim = s.Anim == null || s.Anim.IsEmpty ? null : s.Anim,
            Materials = s.Materials.Select(m => new MatDto
            {
                Id = m.Id,
                Name = m.Name,
                Shader = m.Shader,
                Diffuse = m.DiffuseTexture,
                Bump = m.BumpTexture,
                Spec = m.SpecTexture,
                Detail = m.DetailTexture,
                Bumpiness = m.Bumpiness,
                SpecIntensity = m.SpecularIntensity,
                SpecFalloff = m.SpecularFalloff,
                SpecFresnel = m.SpecularFresnel,
                SpecMask = A(m.SpecMapIntMask),
                Emissive = m.EmissiveMultiplier,
                DetailSettings = A(m.DetailSettings),
                Colour = A(m.ViewportColour),
                Layers = m.Layers is { } lays && lays.Any(x => x != null) ? m.Layers : null,
                LayerBumps = m.LayerBumps is { } lbs && lbs.Any(x => x != null) ? m.LayerBumps : null,
                Lookup = m.LookupTexture,
                Tint = m.TintTexture,
                Height = m.HeightTexture,
                // Scale and bias travel together, so they're only written when
                // there's a height map to apply them to.
                HeightSB = m.HeightTexture != null
                    ? new[] { m.HeightScale, m.HeightBias } : null,
                LayerHeights = m.LayerHeights is { } lhs && lhs.Any(x => x != null)
                    ? m.LayerHeights : null,
                LayerHeightScale = m.LayerHeights != null
                    ? A(m.LayerHeightScale) : null,
                LayerHeightBias = m.LayerHeights != null
                    ? A(m.LayerHeightBias) : null,
                ShadowOnly = m.ShadowOnly
            }).ToList(),
            Objects = s.Objects.Select(o => ObjOut(o, firstOfInst)).ToList()
        };
    }

    private static ObjDto ObjOut(SceneObject o, Dictionary<string, SceneObject> firstOfInst)
    {
        // The modifier edit is committed on a clone, so saving never changes the live object.
        if (o.ModEdit != null)
        {
            var c = o.Clone();
            c.CommitModifierEdit();
            // Swapping in an empty map means the instance branch below can't match, and the
            // committed mesh is written in full.
            o = c;
            // The copy's mesh is its own, so it's saved in full after all.
            firstOfInst = new Dictionary<string, SceneObject>();
        }

        // An instance without a mesh of its own. Its transform, name and
        // modifiers stay put, only the verts are fetched from the source.
        if (o.InstanceKey != null
            && firstOfInst.TryGetValue(o.InstanceKey, out var src)
            && !ReferenceEquals(src, o)
            && ReferenceEquals(src.Mesh, o.Mesh))
        {
            // No Mesh is written here. The loader takes a null Mesh as the sign of an instance.
            return new ObjDto
            {
                Id = o.Id,
                Name = o.Name,
                Pos = A(o.Position),
                Rot = new[] { o.Rotation.X, o.Rotation.Y, o.Rotation.Z, o.Rotation.W },
                Scale = A(o.Scale),
                Wire = A(o.WireColour),
                Hidden = o.Hidden,
                Frozen = o.Frozen,
                Folder = string.IsNullOrEmpty(o.Folder) ? null : o.Folder,
                Parent = o.ParentId < 0 ? null : o.ParentId,
                Type = o.GtaType.ToString(),
                Gta = o.Gta,
                Tripo = o.TripoTaskId,
                PaintFile = o.PaintFile,
                Splat = o.SplatFile,
                SplatLook = o.Splat,
                Inst = o.InstanceKey,
                MeshOf = src.Id
            };
        }

        return new ObjDto
        {
            Id = o.Id,
            Name = o.Name,
            Pos = A(o.Position),
            Rot = new[] { o.Rotation.X, o.Rotation.Y, o.Rotation.Z, o.Rotation.W },
            Scale = A(o.Scale),
            Wire = A(o.WireColour),
            Hidden = o.Hidden,
            Frozen = o.Frozen,
            Folder = string.IsNullOrEmpty(o.Folder) ? null : o.Folder,
            Parent = o.ParentId < 0 ? null : o.ParentId,
            Type = o.GtaType.ToString(),
            Gta = o.Gta,
            Tripo = o.TripoTaskId,
            PaintFile = o.PaintFile,
            Splat = o.SplatFile,
            SplatLook = o.Splat,
            Modifiers = o.Modifiers?.Count > 0 ? o.Modifiers : null,
            Inst = o.InstanceKey,
            Shape = o.Shape,
            Bone = o.IsBone ? o.BoneLength : null,
            Mesh = PackMesh(o.Mesh)
        };
    }

    /// <summary>Builds a scene from JSON text. Throws if it isn't a WelreTo scene.</summary>
    public static Scene FromJson(string json) =>
        FromDto(JsonSerializer.Deserialize<SceneDto>(json, jsonOptions)
                ?? throw new InvalidDataException("Empty scene file."));
    private static Scene FromDto(SceneDto dto)
    {
        // Any JSON that deserializes without a Format field gets the default "WelreTo". Only an
        // explicit other value is rejected.
        if (dto.Format != "WelreTo")
            throw new InvalidDataException("This is not a WelreTo scene.");

        var s = new Scene
        {
            NextObjectId = dto.NextObjectId,
            NextMaterialId = dto.NextMaterialId,
            GtaOrigin = V3(dto.GtaOrigin),
            Gta = dto.Gta ?? new GtaProjectSettings(),
            Folders = dto.Folders ?? new List<string>(),
            Plan = dto.Plan ?? new Tools.RoomPlanData(),
            Anim = dto.Anim ?? new Anim.SceneAnim()
        };

        // The new Scene may start with its own materials. Clearing them keeps the file's ids as
        // the only ones.
        s.Materials.Clear();
        foreach (var m in dto.Materials ?? new List<MatDto>())
        {
            var mat = new GtaMaterial
            {
                Id = m.Id,
                Name = m.Name,
                Shader = m.Shader,
                DiffuseTexture = m.Diffuse,
                BumpTexture = m.Bump,
                SpecTexture = m.Spec,
                DetailTexture = m.Detail,
                Bumpiness = m.Bumpiness,
                SpecularIntensity = m.SpecIntensity,
                SpecularFalloff = m.SpecFalloff,
                SpecularFresnel = m.SpecFresnel,
                SpecMapIntMask = V3(m.SpecMask),
                EmissiveMultiplier = m.Emissive,
                DetailSettings = V4(m.DetailSettings),
                ViewportColour = V3(m.Colour),
                Layers = m.Layers,
                LayerBumps = m.LayerBumps,
                LookupTexture = m.Lookup,
                TintTexture = m.Tint,
                HeightTexture = m.Height,
                LayerHeights = m.LayerHeights,
                ShadowOnly = m.ShadowOnly
            };
            // Files that pre-date parallax have no such fields at all,
            // which leaves the defaults in place.
            if (m.HeightSB is { Length: 2 })
                (mat.HeightScale, mat.HeightBias) = (m.HeightSB[0], m.HeightSB[1]);
            // Only an array of exactly four entries replaces the default. Any other length is
            // ignored.
            if (m.LayerHeightScale is { Length: 4 })
                mat.LayerHeightScale = V4(m.LayerHeightScale);
            if (m.LayerHeightBias is { Length: 4 })
                mat.LayerHeightBias = V4(m.LayerHeightBias);
            s.Materials.Add(mat);
        }
        // A scene always keeps at least one material, so faces with material 0 still resolve.
        if (s.Materials.Count == 0) s.Materials.Add(GtaMaterial.CreateDefault(0, "default_grey", new Vector3(0.72f)));

        var byId = new Dictionary<int, SceneObject>();
        var pendingInst = new List<(SceneObject o, int src)>();

        foreach (var od in dto.Objects ?? new List<ObjDto>())
        {
            // An object without a mesh gets an empty one for now. Without MeshOf, or with a MeshOf
            // that names no loaded object, it keeps that empty mesh.
            if (od.Mesh == null)
            {
                var inst = new SceneObject
                {
                    Id = od.Id,
                    Name = od.Name,
                    Mesh = new PolyMesh(),
                    Position = V3(od.Pos),
                    Rotation = od.Rot != null
                        ? new Quaternion(od.Rot[0], od.Rot[1], od.Rot[2], od.Rot[3])
                        : Quaternion.Identity,
                    Scale = od.Scale != null ? V3(od.Scale) : Vector3.One,
                    WireColour = V3(od.Wire),
                    Hidden = od.Hidden,
                    Frozen = od.Frozen,
                    Folder = od.Folder ?? "",
                    ParentId = od.Parent ?? -1,
                    GtaType = Enum.TryParse<GtaObjectType>(od.Type, out var ti) ? ti : GtaObjectType.Mesh,
                    Gta = od.Gta ?? new GtaInfo(),
                    TripoTaskId = od.Tripo,
                    PaintFile = od.PaintFile,
                    SplatFile = od.Splat,
                    Splat = od.SplatLook,
                    Modifiers = od.Modifiers ?? new List<Modifiers.Modifier>(),
                    InstanceKey = od.Inst
                };
                s.Objects.Add(inst);
                byId[inst.Id] = inst;
                // Sources may appear later in the file, so the link is resolved only after every
                // object is loaded.
                if (od.MeshOf is int srcId)
                    pendingInst.Add((inst, srcId));
                continue;
            }

            var mesh = new PolyMesh();
            if (od.Mesh.Vb != null)
            {
                mesh = UnpackMesh(od.Mesh);
            }
            else
            {
                // v1: one flat float array and an object per face.

                for (int i = 0; i + 2 < od.Mesh.V.Length; i += 3)
                    mesh.Verts.Add(new Vector3(od.Mesh.V[i], od.Mesh.V[i + 1], od.Mesh.V[i + 2]));

                foreach (var fd in od.Mesh.F)
                {
                    var f = new Face(fd.V, fd.M, fd.S);
                    for (int k = 0; k < fd.V.Length; k++)
                    {
                        // Each attribute is read only if its array covers every corner. Otherwise
                        // the face keeps its defaults for it.
                        if (fd.UV != null && fd.UV.Length >= 2 * fd.V.Length)
                            f.UV[k] = new Vector2(fd.UV[2 * k], fd.UV[2 * k + 1]);
                        if (fd.C != null && fd.C.Length >= 4 * fd.V.Length)
                            f.Col[k] = new Vector4(fd.C[4 * k], fd.C[4 * k + 1], fd.C[4 * k + 2], fd.C[4 * k + 3]);
                        if (fd.C1 != null && fd.C1.Length >= 4 * fd.V.Length)
                        {
                            // Col1 is created only for faces whose file data has a second colour,
                            // so other faces keep null.
                            f.Col1 ??= new Vector4[fd.V.Length];
                            f.Col1[k] = new Vector4(fd.C1[4 * k], fd.C1[4 * k + 1], fd.C1[4 * k + 2], fd.C1[4 * k + 3]);
                        }
                    }
                    mesh.Faces.Add(f);
                }
            }

            // Damaged references would break it all later, so they're removed outright.
            mesh.Faces.RemoveAll(f => f.V.Length < 3 || f.V.Any(v => v < 0 || v >= mesh.Verts.Count));
            mesh.CleanFaces();
            mesh.Validate();

            var obj = new SceneObject
            {
                Id = od.Id,
                Name = od.Name,
                Mesh = mesh,
                Position = V3(od.Pos),
                Rotation = od.Rot != null
                    ? new Quaternion(od.Rot[0], od.Rot[1], od.Rot[2], od.Rot[3])
                    : Quaternion.Identity,
                Scale = od.Scale != null ? V3(od.Scale) : Vector3.One,
                WireColour = V3(od.Wire),
                Hidden = od.Hidden,
                Frozen = od.Frozen,
                Folder = od.Folder ?? "",
                ParentId = od.Parent ?? -1,
                GtaType = Enum.TryParse<GtaObjectType>(od.Type, out var t) ? t : GtaObjectType.Mesh,
                Gta = od.Gta ?? new GtaInfo(),
                TripoTaskId = od.Tripo,
                PaintFile = od.PaintFile,
                SplatFile = od.Splat,
                Splat = od.SplatLook,
                Modifiers = od.Modifiers ?? new List<Modifiers.Modifier>(),
                InstanceKey = od.Inst,
                Shape = od.Shape,
                IsBone = od.Bone != null,
                BoneLength = od.Bone ?? 0.3f
            };
            s.Objects.Add(obj);
            // byId maps each file id to its object. If two objects share an id, the later one
            // wins.
            byId[obj.Id] = s.Objects[^1];
        }

        // An instance takes its source's mesh. The stack and version are
        // shared too, so no second copy of the start state is held.
        foreach (var (o, src) in pendingInst)
            if (byId.TryGetValue(src, out var source))
            {
                // These are shared references, not copies. Editing the mesh or modifier list of
                // one member shows up in the whole group.
                o.Mesh = source.Mesh;
                o.Modifiers = source.Modifiers;
                o.Version = source.Version;
            }

        // A group with a single member left is no instance group any more.
        foreach (var g in s.Objects.Where(o => o.InstanceKey != null)
                                   .GroupBy(o => o.InstanceKey!)
                                   .Where(g => g.Count() == 1))
            g.First().InstanceKey = null;

        // This runs last, once keys and shared meshes are final.
        s.SyncInstances();
        return s;
    }

    /// <summary>Writes a whole scene file.</summary>
    public static void Save(Scene s, string path)
    {
        // FileMode.Create truncates an existing file. A failure partway through can leave it
        // partly written.
        using var f = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20);
        JsonSerializer.Serialize(f, BuildDto(s), jsonOptions);
        s.Path = path;
    }

    /// <summary>Reads a whole scene file.</summary>
    public static Scene Load(string path)
    {
        using var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
        var s = FromDto(JsonSerializer.Deserialize<SceneDto>(f, jsonOptions)
                       ?? throw new InvalidDataException("Empty scene file."));
        s.Path = path;
        return s;
    }

    // ---------- packing ----------

    private static readonly JsonSerializerOptions jsonOptions = new()
    {
        WriteIndented = false,
        IncludeFields = true
    };

    /// <summary>Reads the blocks back into a mesh, no parsing anywhere.</summary>
    private static PolyMesh UnpackMesh(MeshDto d)
    {
        var verts = Arr<Vector3>(d.Vb);
        var counts = Arr<int>(d.Nb);
        var idx = Arr<int>(d.Ib);
        var mat = Arr<int>(d.Mb);
        var smo = Arr<uint>(d.Sb);
        var uvs = Arr<Vector2>(d.Tb);
        var cols = Arr<Vector4>(d.Cb);
        var c1 = Arr<Vector4>(d.C1b);
        var c1f = d.C1f;
        var u1 = Arr<Vector2>(d.U1b);
        var u1f = d.U1f;
        int fc = counts.Length;

        var off = new int[fc + 1];
        for (int i = 0; i < fc; i++)
        {
            // Checking each count against what is left of idx keeps off[i + 1] within idx.Length,
            // so the sums can't overflow and every slice copied below exists. A negative count is
            // rejected the same way.
            if (counts[i] < 0 || counts[i] > idx.Length - off[i])
                throw new InvalidDataException("Damaged mesh in the scene file.");
            off[i + 1] = off[i] + counts[i];
        }

        var c1off = new int[fc + 1];
        for (int i = 0; i < fc; i++)
            c1off[i + 1] = c1off[i] + (c1f != null && i < c1f.Length && c1f[i] == 1 ? counts[i] : 0);
        var u1off = new int[fc + 1];
        for (int i = 0; i < fc; i++)
            u1off[i + 1] = u1off[i] + (u1f != null && i < u1f.Length && u1f[i] == 1 ? counts[i] : 0);

        if (off[fc] > idx.Length)
            throw new InvalidDataException("Damaged mesh in the scene file.");

        // Every face owns its own slice of the shared arrays, so they can't run
        // into each other and the faces never share one array instance.
        var faces = new Face[fc];
        // Faces are built in blocks of 8192 so each task has enough work to be worth scheduling.
        // For example, 20000 faces give (20000 + 8191) / 8192 = 3 blocks. Every index in faces is
        // written by exactly one block.
        Parallel.For(0, (fc + 8191) / 8192, block =>
        {
            for (int i = block * 8192; i < Math.Min(fc, (block + 1) * 8192); i++)
            {
                int j = off[i];
                int n = counts[i];
                var v = new int[n];
                Array.Copy(idx, j, v, 0, n);
                var fuv = new Vector2[n];
                // When the UV block is shorter than the corners, fuv stays all zero. A short
                // colour block falls back to the default colour instead.
                if (j + n <= uvs.Length) Array.Copy(uvs, j, fuv, 0, n);
                var fc2 = new Vector4[n];
                if (j + n <= cols.Length) Array.Copy(cols, j, fc2, 0, n);
                else Array.Fill(fc2, PolyMesh.DefaultColour);
                Vector4[]? fc1 = null;
                // A face reads a second colour only if it is flagged and its whole slice lies
                // inside c1. Otherwise Col1 stays null and the face has one colour.
                if (c1off[i + 1] > c1off[i] && c1off[i + 1] <= c1.Length)
                {
                    fc1 = new Vector4[n];
                    Array.Copy(c1, c1off[i], fc1, 0, n);
                }

                // Material and smoothing fall back to 0 for faces past the end of their blocks.
                faces[i] = Face.FromArrays(v, fuv, fc2, fc1,
                    i < mat.Length ? mat[i] : 0, i < smo.Length ? smo[i] : 0u);
                if (u1off[i + 1] > u1off[i] && u1off[i + 1] <= u1.Length)
                {
                    var f1 = new Vector2[n];
                    Array.Copy(u1, u1off[i], f1, 0, n);
                    faces[i].UV1 = f1;
                }
            }
        });

        return new PolyMesh
        {
            Verts = new List<Vector3>(verts),
            Faces = new List<Face>(faces)
        };
    }

    /// <summary>
    /// OBJ uses a Y-up right-handed frame, the scene is Z-up, so this maps
    /// X→X, Z→Y, Y→-Z, a plain 90° rotation about X that keeps the handedness.
    /// Each object's world transform is applied on the way out.
    /// </summary>
    public static void ExportObj(Scene s, string objPath, bool selectedOnly = false, ISet<int>? selectedIds = null)
    {
        var inv = CultureInfo.InvariantCulture;
        string mtlName = Path.GetFileNameWithoutExtension(objPath) + ".mtl";
        var sbO = new StringBuilder();
        sbO.AppendLine("# WelreTo OBJ export (Z-up scene written Y-up)");
        sbO.AppendLine($"mtllib {mtlName}");

        int vBase = 1, vtBase = 1;
        var materialsUsed = new HashSet<int>();

        foreach (var o in s.Objects)
        {
            // Portals are skipped entirely, so they add nothing to vBase or vtBase.
            if (o.GtaType == GtaObjectType.Portal) continue;       // logic volume, not geometry
            if (selectedOnly && (selectedIds == null || !selectedIds.Contains(o.Id))) continue;

            var m = o.World;
            sbO.AppendLine($"o {o.Name.ToLowerInvariant()}");

            // Average the face-corner colours per vertex, written after the
            // position as an OBJ vertex colour.
            var n = new Vector4[o.Mesh.Verts.Count];
            var cnt = new int[o.Mesh.Verts.Count];
            foreach (var f in o.Mesh.Faces)
                for (int k = 0; k < f.V.Length; k++)
                {
                    // Corners are summed per shared vertex. A vertex that no face uses gets the
                    // default colour.
                    n[f.V[k]] += f.Col[k]; cnt[f.V[k]]++;
                }
            for (int i = 0; i < o.Mesh.Verts.Count; i++)
            {
                var wp = Vector3.Transform(o.Mesh.Verts[i], m);
                var avg = cnt[i] > 0 ? n[i] / cnt[i] : PolyMesh.DefaultColour;
                // (x, y, z) becomes (x, z, -y). For example, (1, 2, 3) is written as 1 3 -2. Only
                // the RGB of the averaged colour goes out; alpha is dropped.
                sbO.AppendLine(string.Format(inv, "v {0:F5} {1:F5} {2:F5} {3:F4} {4:F4} {5:F4}", wp.X, wp.Z, -wp.Y, avg.X, avg.Y, avg.Z));
            }
            int vtCount = 0;
            foreach (var f in o.Mesh.Faces)
                foreach (var uv in f.UV)
                {
                    // V is flipped because OBJ puts the texture origin at the bottom.
                    sbO.AppendLine(string.Format(inv, "vt {0:F5} {1:F5}", uv.X, 1 - uv.Y));
                    vtCount++;
                }

            // int.MinValue can't equal a material id in practice, so the first face always emits a
            // usemtl line.
            int curMat = int.MinValue;
            int vtIndex = vtBase;
            foreach (var f in o.Mesh.Faces)
            {
                if (f.MatId != curMat)
                {
                    curMat = f.MatId; materialsUsed.Add(curMat);
                    sbO.AppendLine($"usemtl {s.Material(curMat).Name}");
                }
                sbO.Append('f');
                for (int k = 0; k < f.V.Length; k++)
                    sbO.Append(' ').Append(f.V[k] + vBase).Append('/').Append(vtIndex++);
                sbO.AppendLine();
            }

            vBase += o.Mesh.Verts.Count;
            vtBase += vtCount;
        }
        File.WriteAllText(objPath, sbO.ToString());

        // A minimal MTL, enough that tools that read OBJ still know each material's diffuse.
        var sbM = new StringBuilder("# WelreTo materials (shader name kept in a comment for Sollumz)\n");
        // Only materials that some exported face used are listed.
        foreach (var mid in materialsUsed)
        {
            var mat = s.Material(mid);
            sbM.AppendLine($"newmtl {mat.Name}");
            sbM.AppendLine($"# gta_shader {mat.Shader}.sps");
            sbM.AppendLine(string.Format(inv, "Kd {0:F4} {1:F4} {2:F4}", mat.ViewportColour.X, mat.ViewportColour.Y, mat.ViewportColour.Z));
            if (!string.IsNullOrEmpty(mat.DiffuseTexture)) sbM.AppendLine($"map_Kd {mat.DiffuseTexture}");
            if (!string.IsNullOrEmpty(mat.BumpTexture)) sbM.AppendLine($"map_Bump {mat.BumpTexture}");
            if (!string.IsNullOrEmpty(mat.SpecTexture)) sbM.AppendLine($"map_Ks {mat.SpecTexture}");
            sbM.AppendLine();
        }
        // The MTL is written next to the OBJ under the name mtllib refers to.
        string mtlPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(objPath)) ?? ".", mtlName);
        File.WriteAllText(mtlPath, sbM.ToString());
    }

    // ---------- packing ----------

    /// <summary>Mesh blocks from a mesh.</summary>
    private static MeshDto PackMesh(PolyMesh m)
    {
        int fc = m.Faces.Count;
        var off = new int[fc + 1];
        for (int i = 0; i < fc; i++)
            off[i + 1] = off[i] + m.Faces[i].V.Length;
        // n is the total corner count across all faces, which is the length of every per-corner
        // column.
        int n = off[fc];

        var counts = new int[fc];
        var mat = new int[fc];
        var sm = new uint[fc];
        var idx = new int[n];
        var uv = new Vector2[n];
        var col = new Vector4[n];
        // The second colour and UV layers sit in columns of their own, with a
        // small flag per face so the faces that don't have one don't pay for it.
        bool anyC1 = false;
        bool anyU1 = false;
        var c1f = new byte[fc];
        var u1f = new byte[fc];
        // Blocks write only their own faces' slots. anyC1 and anyU1 are only ever set to true, so
        // parallel writes can't undo each other.
        Parallel.For(0, (fc + 8191) / 8192, block =>
        {
            for (int i = block * 8192; i < Math.Min(fc, (block + 1) * 8192); i++)
            {
                var f = m.Faces[i];
                int j = off[i];
                counts[i] = f.V.Length;
                mat[i] = f.MatId;
                sm[i] = f.Smooth;
                Array.Copy(f.V, 0, idx, j, f.V.Length);
                Array.Copy(f.UV, 0, uv, j, f.V.Length);
                Array.Copy(f.Col, 0, col, j, f.V.Length);
                // A layer is packed only when its length matches the face's corner count. Anything
                // else is written as if the face had none.
                if (f.Col1 is { Length: var l } && l == f.V.Length)
                {
                    c1f[i] = 1;
                    anyC1 = true;
                }
                if (f.UV1 is { Length: var lu } && lu == f.V.Length)
                {
                    u1f[i] = 1;
                    anyU1 = true;
                }
            }
        });
        // Only the faces that actually have each layer, packed one after the
        // other, the flag bytes say which share of the array is whose.
        byte[]? c1 = null;
        if (anyC1)
        {
            var c1List = new List<Vector4>();
            // The faces are walked in order, so the packed data lines up with the running sum
            // UnpackMesh rebuilds from the flags.
            for (int i = 0; i < fc; i++)
                if (c1f[i] == 1)
                    c1List.AddRange(m.Faces[i].Col1!);
            c1 = Bytes(c1List.ToArray());
        }
        byte[]? u1 = null;
        if (anyU1)
        {
            var u1List = new List<Vector2>();
            for (int i = 0; i < fc; i++)
                if (u1f[i] == 1)
                    u1List.AddRange(m.Faces[i].UV1!);
            u1 = Bytes(u1List.ToArray());
        }

        // The flag arrays are omitted when no face has the layer. UnpackMesh then treats every
        // face as unflagged.
        return new MeshDto
        {
            Vb = Bytes(m.Verts.ToArray()),
            Nb = Bytes(counts),
            Ib = Bytes(idx),
            Mb = Bytes(mat),
            Sb = Bytes(sm),
            Tb = Bytes(uv),
            Cb = Bytes(col),
            C1f = anyC1 ? c1f : null,
            C1b = c1,
            U1f = anyU1 ? u1f : null,
            U1b = u1
        };
    }

    /// <summary>Reinterprets an array as its raw bytes.</summary>
    private static byte[] Bytes<T>(T[] a) where T : struct =>
        MemoryMarshal.AsBytes(a.AsSpan()).ToArray();

    /// <summary>
    /// Back the other way. A missing block gives an empty array.
    /// </summary>
    private static T[] Arr<T>(byte[]? b) where T : struct =>
        b == null ? Array.Empty<T>() : MemoryMarshal.Cast<byte, T>(b).ToArray();
}
