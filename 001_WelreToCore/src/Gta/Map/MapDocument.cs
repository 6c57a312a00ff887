/*
 * Keeps an editable YMAP as plain lists of entities, car generators, box occluders and occluder
 * meshes, alongside the CodeWalker YmapFile they came from. Loading goes LoadFile → Load →
 * FromYmap and fills these lists, keeping each source CodeWalker object in the item's Def so a
 * later save updates it in place. The add and remove methods change the lists and set Modified;
 * when an item already has a Def, removal also takes it out of the YmapFile. Save pushes the list
 * items back into Ymap, creating Def objects for new items, then recomputes the entity and
 * streaming extents, serializes the file and clears Modified. Names become hashes through JenkHash
 * and are registered in JenkIndex, so the hashes can be shown as names again later.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using CodeWalker;
using CodeWalker.GameFiles;
using CodeWalker.World;

namespace WelreTo.Core.Gta.Map;

/// <summary>An editable GTA V YMAP: entities, car generators and occluders.</summary>
public sealed class MapDocument
{
    /// <summary>
    /// The four lists are the editable state. Save reads them and writes them into Ymap, so any
    /// change made directly to Ymap and not to these lists is overwritten or missed on the next
    /// save.
    /// </summary>
    public readonly List<MapEntity> Entities = new();
    public readonly List<MapCarGen> CarGens = new();
    public readonly List<MapOccluderBox> OccluderBoxes = new();
    public readonly List<MapOccludeModel> OccludeModels = new();

    /// <summary>YMAP name, lower case, no extension.</summary>
    public string Name;
    /// <summary>
    /// Every instance method that touches it uses the null-forgiving operator. A document made with
    /// an object initializer and no Ymap would therefore throw on Save or on removal of an item
    /// that has a Def.
    /// </summary>
    public YmapFile? Ymap;
    public bool Modified;
    public bool FromGame;
    public string? FilePath;

    /// <summary>
    /// These are filled from CMapData on load and recomputed by Save. Between the two they are not
    /// updated by Add or Remove.
    /// </summary>
    public Vector3 EntitiesMin;
    public Vector3 EntitiesMax;
    public Vector3 StreamingMin;
    public Vector3 StreamingMax;
    public uint Flags;                // CMapData.flags
    public uint ContentFlags;
    public string? Parent;            // inherits entities from another map/MLO
    public uint NameHash;
    public uint ParentHash;

    /// <summary>
    /// V, S and Q convert component by component between the SharpDX types CodeWalker uses and
    /// System.Numerics.
    /// </summary>
    static Vector3 V(SharpDX.Vector3 v) => new(v.X, v.Y, v.Z);
    static SharpDX.Vector3 S(Vector3 v) => new(v.X, v.Y, v.Z);
    static Quaternion Q(SharpDX.Quaternion q) => new(q.X, q.Y, q.Z, q.W);

    /// <summary>A bare map with nothing in it.</summary>
    public static MapDocument New(string name)
    {
        // "Props_A.ymap" becomes "props_a". The same stem is used for the hashed CMapData name and
        // the ".ymap" entry name.
        name = Path.GetFileNameWithoutExtension(name).ToLowerInvariant();
        var y = new YmapFile { RpfFileEntry = new RpfResourceFileEntry { Name = name + ".ymap" }, Name = name + ".ymap" };
        // This registers the name so the hash stored on the next line can be looked up as a string
        // again.
        JenkIndex.Ensure(name);
        y._CMapData.name = JenkHash.GenHash(name);
        // FromYmap reads a parent hash of 0 as "no parent" and leaves Parent null.
        y._CMapData.parent = 0;
        y._CMapData.contentFlags = 1;
        y.AllEntities = Array.Empty<YmapEntityDef>();
        y.RootEntities = Array.Empty<YmapEntityDef>();
        y.Loaded = true;
        // Modified starts true because the map exists only in memory until it is saved.
        return new MapDocument { Name = name, Ymap = y, Modified = true };
    }

    public static MapDocument LoadFile(string path, Func<uint, string?>? names = null)
    {
        // XML input is converted by CodeWalker's XmlMeta into RSC bytes, then loaded like a binary
        // file. The name drops only ".xml", so "foo.ymap.xml" reaches Load as "foo.ymap" and
        // FromYmap trims it to "foo".
        if (path.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
        {
            var xd = new System.Xml.XmlDocument(); xd.Load(path);
            var d = Load(XmlMeta.GetData(xd, MetaFormat.RSC, Path.GetDirectoryName(path))
                ?? throw new InvalidDataException("CodeWalker could not read this XML."), Path.GetFileName(path).Replace(".xml", "", StringComparison.OrdinalIgnoreCase), names);
            d.FilePath = path; return d;
        }
        var doc = Load(File.ReadAllBytes(path), Path.GetFileName(path), names);
        doc.FilePath = path;
        return doc;
    }

    public static MapDocument Load(byte[] data, string name, Func<uint, string?>? names = null)
    {
        // The entry name is set before y.Load reads the bytes.
        var y = new YmapFile { RpfFileEntry = new RpfResourceFileEntry { Name = Path.GetFileName(name) } };
        y.Load(data);
        return FromYmap(y, name, names);
    }

    public static MapDocument FromYmap(YmapFile y, string name, Func<uint, string?>? names = null)
    {
        name = name.ToLowerInvariant();
        var doc = new MapDocument { Name = Path.GetFileNameWithoutExtension(name), Ymap = y };

        var m = y._CMapData;
        doc.EntitiesMin = V(m.entitiesExtentsMin);
        doc.EntitiesMax = V(m.entitiesExtentsMax);
        doc.StreamingMin = V(m.streamingExtentsMin);
        doc.StreamingMax = V(m.streamingExtentsMax);
        doc.Flags = m.flags;
        doc.ContentFlags = m.contentFlags;
        doc.NameHash = m.name;
        doc.ParentHash = m.parent;
        // The caller's names lookup is tried before JenkIndex. If neither knows the hash, Parent
        // is null while ParentHash still holds the value.
        doc.Parent = m.parent == 0 ? null : (names?.Invoke(m.parent) ?? JenkIndex.TryGetString(m.parent));

        if (y.AllEntities != null)
            for (int i = 0; i < y.AllEntities.Length; i++)
            {
                var e = y.AllEntities[i];
                // Entities with an MloParent sit inside an interior and are skipped. Index keeps
                // the position in AllEntities, so the Index values of the kept entities can have
                // gaps.
                if (e == null || e.MloParent != null) continue;     // only top level placements

                var d = e._CEntityDef;
                uint hash = d.archetypeName;
                string? an = names?.Invoke(hash);
                // An empty result from either lookup counts as unknown, so Archetype is null
                // rather than "".
                if (string.IsNullOrEmpty(an)) { var j = JenkIndex.TryGetString(hash); an = string.IsNullOrEmpty(j) ? null : j; }

                doc.Entities.Add(new MapEntity
                {
                    ArchetypeHash = hash,
                    Archetype = an,
                    Position = V(e.Position),
                    Rotation = Quaternion.Normalize(Q(e.Orientation)),
                    Scale = V(e.Scale),
                    LodDist = d.lodDist,
                    Flags = d.flags,
                    LodLevel = (int)d.lodLevel,
                    IsMlo = e.IsMlo,
                    Guid = d.guid,
                    Def = e,
                    Index = i,
                    ParentIndex = d.parentIndex,
                    NumChildren = (int)d.numChildren,
                    ChildLodDist = d.childLodDist,
                });
            }

        if (y.CarGenerators != null)
        {
            // The orient vector holds both heading and length. For orientX 3 and orientY 4, Yaw is
            // atan2(4, 3), about 0.927 rad, and Length is 5. A zero vector gives Yaw 0 and the 0.5
            // minimum Length. Save rebuilds the vector as cos and sin of Yaw times Length.
            foreach (var cg in y.CarGenerators)
            {
                if (cg is null) continue;
                var g = cg._CCarGen;
                doc.CarGens.Add(new MapCarGen
                {
                    Position = V(g.position),
                    Yaw = MathF.Atan2(g.orientY, g.orientX),
                    Length = MathF.Max(0.5f, MathF.Sqrt(g.orientX * g.orientX + g.orientY * g.orientY)),
                    Width = g.perpendicularLength,
                    Model = HashName(g.carModel, names),
                    Flags = g.flags,
                    Color1 = g.bodyColorRemap1, Color2 = g.bodyColorRemap2, Color3 = g.bodyColorRemap3, Color4 = g.bodyColorRemap4,
                    PopGroup = HashName(g.popGroup, names),
                    Livery = g.livery,
                    Def = cg,
                });
            }
        }
        if (y.BoxOccluders != null)
        {
            foreach (var bo in y.BoxOccluders)
            {
                if (bo is null) continue;
                // Centre and size are stored as integers and divided by 4 here, so iCenterX 40
                // becomes 10.0.
                var o = bo._Box;
                doc.OccluderBoxes.Add(new MapOccluderBox
                {
                    Center = new Vector3(o.iCenterX, o.iCenterY, o.iCenterZ) / 4f,
                    Size = new Vector3(o.iLength, o.iWidth, o.iHeight) / 4f,
                    Angle = MathF.Atan2(o.iCosZ, o.iSinZ),
                    Def = bo,
                });
            }
        }
        if (y.OccludeModels != null)
        {
            foreach (var om in y.OccludeModels)
            {
                // A mesh missing either its vertices or its indices is left out of the document
                // completely.
                if (om?.Vertices is null || om.Indices is null) continue;
                doc.OccludeModels.Add(new MapOccludeModel
                {
                    Vertices = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(om.Vertices, V)),
                    Triangles = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(om.Indices, i => (int)i)),
                    Flags = om._OccludeModel.flags,
                    Def = om,
                });
            }
        }
        return doc;
    }

    /// <summary>Turns a numeric hash back into its string when the hash table knows it.</summary>
    static string HashName(uint h, Func<uint, string?>? names)
    {
        // A zero hash gives "" and an unknown hash gives eight upper-case hex digits, for example
        // "0000ABCD". NameOrHash reads both back as the same value, so unnamed hashes survive a
        // load and save.
        if (h == 0) return "";
        var s = names?.Invoke(h);
        if (string.IsNullOrEmpty(s)) s = JenkIndex.TryGetString(h);
        return string.IsNullOrEmpty(s) ? h.ToString("X8") : s;
    }

    /// <summary>A model or popgroup field: hex hash when it is eight hex digits, string hash otherwise.</summary>
    public static uint NameOrHash(string? s)
    {
        s = (s ?? "").Trim();
        if (s.Length == 0) return 0;
        // "0x1A2B3C4D" and "1a2b3c4d" both parse to 0x1A2B3C4D. Any other text, such as "adder",
        // is hashed as a name. An eight-character name made only of hex digits is therefore taken
        // as a hash.
        if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) s = s[2..];
        if (s.Length == 8 && uint.TryParse(s, System.Globalization.NumberStyles.HexNumber, null, out uint raw)) return raw;
        return Hash(s);
    }

    public MapCarGen AddCarGen(Vector3 position, float yaw)
    {
        var g = new MapCarGen { Position = position, Yaw = yaw };
        CarGens.Add(g);
        Modified = true;
        return g;
    }

    public void RemoveCarGen(MapCarGen g)
    {
        // Items not in the list are ignored, and Modified stays unchanged.
        if (!CarGens.Remove(g)) return;
        if (g.Def is not null) Ymap!.RemoveCarGen(g.Def);
        Modified = true;
    }

    /// <summary>Places a new object at a position.</summary>
    public MapEntity Add(string archetype, Vector3 position, Quaternion rotation, Vector3 scale, float lodDist = 200f)
    {
        // The name is lower-cased before hashing, so "Prop_X" and "prop_x" give the same
        // ArchetypeHash.
        archetype = archetype.ToLowerInvariant();
        JenkIndex.Ensure(archetype);
        var e = new MapEntity
        {
            Archetype = archetype,
            ArchetypeHash = JenkHash.GenHash(archetype),
            Position = position,
            Rotation = Quaternion.Normalize(rotation),
            Scale = scale,
            LodDist = lodDist,
            Guid = NewGuid(archetype, position),
        };
        Entities.Add(e);
        Modified = true;
        return e;
    }

    public void Remove(MapEntity e)
    {
        if (!Entities.Remove(e)) return;
        // The YmapFile removal runs only when the Def is still in AllEntities.
        if (e.Def is not null && Ymap!.AllEntities != null && Ymap.AllEntities.Contains(e.Def))
            Ymap.RemoveEntity(e.Def);
        Modified = true;
    }



    /// <summary>GTA V archetype and model names are lower case JenkIndex strings. Register them so saved files can be read back.</summary>
    public static uint Hash(string name)
    {
        // A null name is treated as an empty string.
        name = (name ?? "").ToLowerInvariant();
        JenkIndex.Ensure(name);
        return JenkHash.GenHash(name);
    }

    static uint NewGuid(string name, Vector3 p)
        => JenkHash.GenHash($"{name}_{p.X:0.00}_{p.Y:0.00}_{p.Z:0.00}_{Environment.TickCount64}");

    /// <summary>Writes the YMAP. archetypeBounds is the model bounding box for each object, used for the entity and streaming extents.</summary>
    public byte[] Save(Func<uint, (Vector3 Min, Vector3 Max)?>? archetypeBounds = null)
    {
        // Write entities
        foreach (var e in Entities)
        {
            // New entities get a fresh CEntityDef with identity rotation and unit scale. The
            // shared block below then overwrites position, rotation, scale, lodDist and flags from
            // the MapEntity.
            if (e.Def is null)
            {
                var d = new CEntityDef
                {
                    archetypeName = e.ArchetypeHash,
                    flags = e.Flags,
                    guid = e.Guid,
                    parentIndex = -1,
                    lodDist = e.LodDist,
                    childLodDist = 0,
                    lodLevel = (rage__eLodType)e.LodLevel,
                    numChildren = 0,
                    priorityLevel = rage__ePriorityLevel.PRI_REQUIRED,
                    ambientOcclusionMultiplier = 255,
                    artificialAmbientOcclusion = 255,
                    scaleXY = 1f,
                    scaleZ = 1f,
                    rotation = new SharpDX.Vector4(0f, 0f, 0f, 1f),
                    position = S(e.Position),
                };
                e.Def = new YmapEntityDef(Ymap, 0, ref d);
                Ymap!.AddEntity(e.Def);
            }
            var ed = e.Def!;
            var cd = ed._CEntityDef;
            cd.position = S(e.Position);
            // Standard YMAP form is the conjugate, what the game reads
            var qn = Quaternion.Normalize(e.Rotation);
            // MLO entities keep the normalized rotation and all others get its conjugate. The
            // YmapEntityDef's own Orientation, set a few lines down, always holds the unconjugated
            // value.
            var qc = e.IsMlo ? qn : Quaternion.Conjugate(qn);
            cd.rotation = new SharpDX.Vector4(qc.X, qc.Y, qc.Z, qc.W);
            // Only Scale.X and Scale.Z are stored, as scaleXY and scaleZ. Any Y scale is replaced
            // by X, both here and in the Def's Scale.
            cd.scaleXY = e.Scale.X;
            cd.scaleZ = e.Scale.Z;
            cd.lodDist = e.LodDist;
            cd.flags = e.Flags;
            // CEntityDef is copied out, edited and assigned back, so the edits take effect only
            // through this assignment.
            ed._CEntityDef = cd;
            ed.Position = cd.position;
            ed.Orientation = new SharpDX.Quaternion(qn.X, qn.Y, qn.Z, qn.W);
            ed.Scale = new SharpDX.Vector3(e.Scale.X, e.Scale.X, e.Scale.Z);
        }

        foreach (var g in CarGens)
        {
            // Existing car generators are edited starting from their current CCarGen, so fields
            // not set here keep their loaded values.
            var c = g.Def?._CCarGen ?? new CCarGen();
            c.position = S(g.Position);
            c.orientX = MathF.Cos(g.Yaw) * g.Length;
            c.orientY = MathF.Sin(g.Yaw) * g.Length;
            c.perpendicularLength = g.Width;
            c.carModel = NameOrHash(g.Model);
            c.flags = g.Flags;
            c.bodyColorRemap1 = g.Color1; c.bodyColorRemap2 = g.Color2;
            c.bodyColorRemap3 = g.Color3; c.bodyColorRemap4 = g.Color4;
            c.popGroup = NameOrHash(g.PopGroup);
            // The livery is clamped to the sbyte range used, so 200 is saved as 127.
            c.livery = (sbyte)Math.Clamp(g.Livery, -1, 127);
            if (g.Def is null) { g.Def = new YmapCarGen(Ymap, c); Ymap!.AddCarGen(g.Def); }
            else { g.Def._CCarGen = c; g.Def.Position = c.position; g.Def.CalcOrientation(); }
        }
        foreach (var b in OccluderBoxes)
        {
            if (b.Def is null) { b.Def = new YmapBoxOccluder(Ymap, default); Ymap!.AddBoxOccluder(b.Def); }
            b.Def.Position = S(b.Center);
            // Every axis is kept at 0.25 or more. Size (0, 2, 3) is written as (0.25, 2, 3).
            b.Def.SetSize(S(Vector3.Max(b.Size, new Vector3(0.25f))));
            b.Def.Orientation = SharpDX.Quaternion.RotationAxis(SharpDX.Vector3.UnitZ, b.Angle);
        }
        // With no box occluders left, both YMAP arrays are cleared so the saved file carries none.
        if (OccluderBoxes.Count == 0) { Ymap!.BoxOccluders = null; Ymap.CBoxOccluders = null; }
        // The loop runs over a copy because parts are appended to OccludeModels and empty meshes
        // are removed from it during the loop. Appended parts are not split again in this pass.
        foreach (var m in System.Linq.Enumerable.ToList(OccludeModels))
        {
            // More than 255 vertices is too many for one block. Split.
            var parts = SplitOccludeModel(m);
            // A mesh with no whole triangle produces no parts and is dropped from the document and
            // from the YmapFile.
            if (parts.Count == 0) { RemoveOccludeModel(m); continue; }
            for (int pi = 0; pi < parts.Count; pi++)
            {
                var p2 = parts[pi];
                if (pi > 0) OccludeModels.Add(p2);
                // The first part reuses the original item and its Def. Later parts are new items,
                // so each gets a new YmapOccludeModel added to the file.
                if (p2.Def is null) { p2.Def = new YmapOccludeModel(Ymap, new() { flags = p2.Flags }); Ymap!.AddOccludeModel(p2.Def); }
                var tris = new List<YmapOccludeModelTriangle>();
                // A trailing group of fewer than three indices is ignored. Each triangle receives
                // its own position in the list as its index.
                for (int t = 0; t + 2 < p2.Triangles.Length; t += 3)
                    tris.Add(new YmapOccludeModelTriangle(p2.Def, S(p2.Vertices[p2.Triangles[t]]), S(p2.Vertices[p2.Triangles[t + 1]]), S(p2.Vertices[p2.Triangles[t + 2]]), tris.Count));
                p2.Def.Triangles = tris.ToArray();
                var om = p2.Def._OccludeModel; om.flags = p2.Flags; p2.Def._OccludeModel = om;
            }
            if (parts.Count > 0 && parts[0] != m) { m.Vertices = parts[0].Vertices; m.Triangles = parts[0].Triangles; }
        }
        if (OccludeModels.Count == 0) { Ymap!.OccludeModels = null; Ymap.COccludeModels = null; }

        // Extents
        var emin = new Vector3(float.MaxValue);
        var emax = new Vector3(float.MinValue);
        var smin = new Vector3(float.MaxValue);
        var smax = new Vector3(float.MinValue);

        foreach (var e in Entities)
        {
            var b = archetypeBounds?.Invoke(e.ArchetypeHash);
            // An archetype with no known bounds is treated as a unit cube around its origin. That
            // cube is scaled with X standing in for Y, just as when the scale is saved.
            var (bmin, bmax) = b ?? (new Vector3(-0.5f), new Vector3(0.5f));
            bmin *= new Vector3(e.Scale.X, e.Scale.X, e.Scale.Z);
            bmax *= new Vector3(e.Scale.X, e.Scale.X, e.Scale.Z);
            var (wmn, wmx) = WorldBox(bmin, bmax, e.Position, e.Rotation);
            emin = Vector3.Min(emin, wmn);
            emax = Vector3.Max(emax, wmx);
            // Streaming extents grow by LodDist on every axis. For an entity at x 10 with the
            // default cube and LodDist 200, the streaming minimum x is at most 9.5 - 200 = -190.5.
            smin = Vector3.Min(smin, wmn - new Vector3(e.LodDist));
            smax = Vector3.Max(smax, wmx + new Vector3(e.LodDist));
        }

        // Car generators and occluders count toward the map extents too
        foreach (var g in CarGens)
        {
            // A car generator counts as a cube of half its larger side plus 1. Length 5 and width
            // 2 give a half-size of 3.5, and streaming adds a further 100.
            var rr = new Vector3(MathF.Max(g.Length, g.Width) * 0.5f + 1f);
            emin = Vector3.Min(emin, g.Position - rr); emax = Vector3.Max(emax, g.Position + rr);
            smin = Vector3.Min(smin, g.Position - rr - new Vector3(100)); smax = Vector3.Max(smax, g.Position + rr + new Vector3(100));
        }
        foreach (var b in OccluderBoxes)
        {
            // A box occluder counts as a cube of half its diagonal, whatever its angle, with a 300
            // streaming margin. Occluder mesh vertices use the same 300 margin.
            var rr = new Vector3(b.Size.Length() * 0.5f);
            emin = Vector3.Min(emin, b.Center - rr); emax = Vector3.Max(emax, b.Center + rr);
            smin = Vector3.Min(smin, b.Center - rr - new Vector3(300)); smax = Vector3.Max(smax, b.Center + rr + new Vector3(300));
        }
        foreach (var m in OccludeModels)
            foreach (var v in m.Vertices)
            {
                emin = Vector3.Min(emin, v); emax = Vector3.Max(emax, v);
                smin = Vector3.Min(smin, v - new Vector3(300)); smax = Vector3.Max(smax, v + new Vector3(300));
            }

        if (Entities.Count == 0 && CarGens.Count == 0 && OccluderBoxes.Count == 0 && OccludeModels.Count == 0)
        { emin = emax = smin = smax = Vector3.Zero; }

        var m2 = Ymap!._CMapData;
        m2.entitiesExtentsMin = S(emin);
        m2.entitiesExtentsMax = S(emax);
        m2.streamingExtentsMin = S(smin);
        m2.streamingExtentsMax = S(smax);
        // A contentFlags of 0 is replaced by 1, the same value New sets.
        if (m2.contentFlags == 0) m2.contentFlags = 1;
        Ymap._CMapData = m2;

        EntitiesMin = emin; EntitiesMax = emax; StreamingMin = smin; StreamingMax = smax;
        var bytes = Ymap.Save();
        // Modified is cleared only after Ymap.Save returns, so a failed save leaves it set.
        Modified = false;
        return bytes;
    }

    public void RemoveOccluderBox(MapOccluderBox b)
    {
        if (!OccluderBoxes.Remove(b)) return;
        if (b.Def is not null) Ymap!.RemoveBoxOccluder(b.Def);
        Modified = true;
    }

    public void RemoveOccludeModel(MapOccludeModel m)
    {
        if (!OccludeModels.Remove(m)) return;
        if (m.Def is not null) Ymap!.RemoveOccludeModel(m.Def);
        Modified = true;
    }

    /// <summary>Splits an occluder mesh into parts of at most 255 vertices, the per block limit.</summary>
    static List<MapOccludeModel> SplitOccludeModel(MapOccludeModel m)
    {
        // Vertices are renumbered for each part. The map dictionary translates source indices to
        // the part's own numbering and is reset on every flush.
        var parts = new List<MapOccludeModel>();
        var src = m.Vertices; var tris = m.Triangles;
        var verts = new List<System.Numerics.Vector3>(); var idx = new List<int>();
        var map = new Dictionary<int, int>();
        void Flush()
        {
            if (idx.Count == 0) return;
            // The first part is the source item itself, whose vertex and triangle arrays are
            // replaced. Every later part is a new item with the same Flags.
            MapOccludeModel p = parts.Count == 0 ? m : new MapOccludeModel { Flags = m.Flags };
            p.Vertices = verts.ToArray(); p.Triangles = idx.ToArray();
            parts.Add(p);
            verts = new(); idx = new(); map = new();
        }
        for (int t = 0; t + 2 < tris.Length; t += 3)
        {
            int need = 0;
            // A triangle is never split across parts. If it needs new vertices that would take the
            // part over 255, the part is flushed first. For example, 254 used vertices plus 2 new
            // ones is 256, so a new part starts.
            for (int k = 0; k < 3; k++) if (!map.ContainsKey(tris[t + k])) need++;
            if (verts.Count + need > 255) Flush();
            for (int k = 0; k < 3; k++)
            {
                int vi = tris[t + k];
                if (!map.TryGetValue(vi, out int ni)) { ni = verts.Count; verts.Add(src[vi]); map[vi] = ni; }
                idx.Add(ni);
            }
        }
        Flush();
        return parts;
    }

    /// <summary>World-space extents of an object box, allowing for rotation.</summary>
    public static (Vector3 Min, Vector3 Max) WorldBox(Vector3 mn, Vector3 mx, Vector3 pos, Quaternion rot)
    {
        var min = new Vector3(float.MaxValue);
        var max = new Vector3(float.MinValue);
        for (int i = 0; i < 8; i++)
        {
            // The bits of i choose min or max for each axis, so i = 5 (bits 1 and 4) is corner
            // (mx.X, mn.Y, mx.Z). All eight corners are rotated and offset before the min and max
            // are taken.
            var c = Vector3.Transform(new Vector3((i & 1) != 0 ? mx.X : mn.X, (i & 2) != 0 ? mx.Y : mn.Y, (i & 4) != 0 ? mx.Z : mn.Z), rot) + pos;
            min = Vector3.Min(min, c);
            max = Vector3.Max(max, c);
        }
        return (min, max);
    }
}
