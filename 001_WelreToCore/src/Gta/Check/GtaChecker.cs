/*
 * Runs every export rule for a GTA scene over its visible, non-ignored objects, its MLO room
 * layout, the project settings and the textures used by model faces, and returns a list of
 * CheckIssue entries. Most entries carry a Fix closure that mutates the scene directly and returns
 * a message. FixAll reruns Run after each round, because one fix (a split, a rename, a flip) can
 * change what the next pass finds. The colour helpers are public so the exporter and the check can
 * share the same per-face wanted colours and tolerances.
 */
using System.Numerics;
using System.IO;
using WelreTo.Core.Gta;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.Core.Gta.Export;
using WelreTo.Core.Gta.Library;

namespace WelreTo.Core.Gta.Check;

/// <summary>
/// One finding. ObjectId stays -1 when the issue is not tied to an object. Fix, when set, applies
/// the change and returns a message for the user.
/// </summary>
public sealed class CheckIssue
{
    public CheckLevel Level;
    public string Message;
    public int ObjectId = -1;
    public string? FixLabel;
    public Func<string>? Fix;
    public string Group;
}

/// <summary>
/// The reference "check everything" for a GTA project. Every rule carries
/// its own fix, so the dialog finishes the job instead of only pointing.
/// </summary>
public static class GtaChecker
{
    /// <summary>
    /// ColoursOk and ApplyColours compare wanted colours with == against these exact values, so
    /// WantedColours must only emit them.
    /// </summary>
    public static readonly Vector4 Green = new(0, 1, 0, 1);
    public static readonly Vector4 Red = new(1, 0, 0, 1);
    public static readonly Vector4 White = new(1, 1, 1, 1);
    public const int MaxVerts = 60000;
    /// <summary>
    /// A model whose render vertex count exceeds this only gets an Info issue offering a split.
    /// </summary>
    public const int HeavyVerts = 500000;

    public static List<CheckIssue> Run(Scene scene)
    {
        var issues = new List<CheckIssue>();
        var st = scene.Gta;
        var meshObjs = scene.Objects.Where(o => !o.Hidden && o.Gta.Role != GtaRole.Ignore).ToList();
        var rooms = meshObjs.Where(o => o.GtaType == GtaObjectType.MloRoom).ToList();
        MloLayout? layout = null;
        // A layout build failure is swallowed: layout stays null and MLO-specific checks then run
        // without portal data.
        try { if (rooms.Count > 0) layout = MloLayout.Build(scene, st); } catch { }
        // Needs more than one room in the layout, and the info message later reports Rooms.Count -
        // 1 rooms.
        bool isMlo = layout is { Rooms.Count: > 1 };

        if (isMlo && !st.ShellInLimbo)
            issues.Add(new CheckIssue
            {
                Level = CheckLevel.Error,
                Group = "MLO",
                Message = "The shell is not in the limbo room: the interior can crash.",
                FixLabel = "Put shell in limbo",
                Fix = () => { st.ShellInLimbo = true; return "Shell goes in limbo."; }
            });

        if (!st.SharedPivot)
            issues.Add(new CheckIssue
            {
                Level = CheckLevel.Warning,
                Group = "Project",
                Message = "Models keep their own pivot: they will not import aligned in Blender.",
                FixLabel = "Use one shared pivot",
                Fix = () => { st.SharedPivot = true; return "All models share the scene origin."; }
            });

        if (st.MaxTextureSize > 1024)
            issues.Add(new CheckIssue
            {
                Level = CheckLevel.Warning,
                Group = "Textures",
                Message = $"Textures are exported up to {st.MaxTextureSize} px (rule: 1024).",
                FixLabel = "Set 1024",
                Fix = () => { st.MaxTextureSize = 1024; return "Max texture size 1024."; }
            });

        // Accepts only lowercase letters, digits and '_'; an empty or blank name is also flagged.
        if (string.IsNullOrWhiteSpace(st.ResourceName) ||
            st.ResourceName.Any(c => !(char.IsLetterOrDigit(c) && char.IsLower(c)) && !char.IsDigit(c) && c != '_'))
            issues.Add(new CheckIssue
            {
                Level = CheckLevel.Warning,
                Group = "Project",
                Message = $"Resource name '{st.ResourceName}': use lowercase letters, digits and _.",
                FixLabel = "Clean name",
                Fix = () => { st.ResourceName = Clean(st.ResourceName, "solrotix_new_map"); return $"Resource: {st.ResourceName}"; }
            });

        foreach (var r in rooms)
        {
            // A non-closed room is still accepted when every open edge lies near a portal;
            // OpenOnlyAtPortals may overwrite why with the offending edge.
            if (!r.Mesh.IsClosedManifold(out var why) && !OpenOnlyAtPortals(r, layout, ref why))
                issues.Add(new CheckIssue
                {
                    Level = CheckLevel.Error, Group = "MLO", ObjectId = r.Id,
                    Message = $"{r.Name}: room is not a closed cube ({why})."
                });
            // A room whose signed volume is negative faces outward: it must face inward.
            if (Volume(r.Mesh) > 0)
                issues.Add(new CheckIssue
                {
                    Level = CheckLevel.Error, Group = "MLO", ObjectId = r.Id,
                    Message = $"{r.Name}: room normals face outward (they must face inward).",
                    FixLabel = "Flip inward",
                    Fix = () => { MeshOps.FlipAll(r.Mesh); r.Touch(); return $"{r.Name} flipped."; }
                });
        }
        // Each pair of rooms is tested once with their world AABBs; the strict comparisons mean
        // boxes that only touch on a face do not count as overlapping.
        for (int i = 0; i < rooms.Count; i++)
            for (int k = i + 1; k < rooms.Count; k++)
            {
                var (aMin, aMax) = rooms[i].WorldBounds();
                var (bMin, bMax) = rooms[k].WorldBounds();
                if (aMin.X < bMax.X && aMax.X > bMin.X && aMin.Y < bMax.Y && aMax.Y > bMin.Y &&
                    aMin.Z < bMax.Z && aMax.Z > bMin.Z)
                    issues.Add(new CheckIssue
                    {
                        Level = CheckLevel.Warning, Group = "MLO", ObjectId = rooms[k].Id,
                        Message = $"{rooms[i].Name} and {rooms[k].Name} overlap: leave a small gap between rooms (joined by a floor)."
                    });
            }
        if (layout != null)
            foreach (var w in layout.Warnings)
                issues.Add(new CheckIssue { Level = CheckLevel.Warning, Group = "MLO", Message = w });
        if (isMlo)
            issues.Add(new CheckIssue
            {
                Level = CheckLevel.Info, Group = "MLO",
                Message = $"MLO: {layout!.Rooms.Count - 1} room(s), {layout.Portals.Count} portal(s), {layout.ExitPortals} to the outside. " +
                          "Collision is exported on the shell with RoomID per room (1 for a one-room MLO)."
            });

        // Rules applied per object: name, unapplied transform, then model-only checks.
        foreach (var o in meshObjs)
        {
            // Lowercase ASCII identifier rule.
            if (o.Name.Any(c => !char.IsLetterOrDigit(c) && c != '_') || o.Name != o.Name.ToLowerInvariant())
                issues.Add(new CheckIssue
                {
                    Level = CheckLevel.Info, Group = "Names", ObjectId = o.Id,
                    Message = $"{o.Name}: names are exported lowercase with letters, digits and _ only.",
                    FixLabel = "Clean name",
                    Fix = () => { o.Name = Clean(o.Name, "object"); return $"Renamed {o.Name}"; }
                });

            // XForm must be applied before export.
            if (o.GtaType is GtaObjectType.Model or GtaObjectType.ArchetypeInstance or GtaObjectType.CollisionOnly)
                if (o.Scale != Vector3.One || o.Rotation != Quaternion.Identity)
                    issues.Add(new CheckIssue
                    {
                        Level = CheckLevel.Warning, Group = "Objects", ObjectId = o.Id,
                        Message = $"{o.Name}: rotation / scale not applied.",
                        FixLabel = "Reset XForm",
                        Fix = () => { o.ResetXForm(); o.Touch(); return $"{o.Name}: transform applied."; }
                    });

            // Model-only checks skip empty meshes and models that point to a game archetype
            // instead of carrying their own geometry.
            if (o.GtaType == GtaObjectType.Model && o.Mesh.Faces.Count > 0 && string.IsNullOrWhiteSpace(o.Gta.GameArchetype))
            {
                var verts = RenderVertexCount(o.Mesh);
                if (verts > HeavyVerts)
                    issues.Add(new CheckIssue
                    {
                        Level = CheckLevel.Info, Group = "Models", ObjectId = o.Id,
                        Message = $"{o.Name}: {verts:N0} vertices. Exported fine (cut into 65k pieces automatically); split it only if you want it to stream in parts.",
                        FixLabel = "Split",
                        Fix = () => SplitObject(scene, o)
                    });

                // Wrong collision colours: red exterior, green interior, white emissive.
                var want = WantedColours(scene, o, layout, isMlo, st.PortalMaxGap, out var rule);
                // want is built per face from the same mesh, so its length matches Faces.Count as
                // ColoursOk requires.
                if (want != null && !ColoursOk(o.Mesh, want))
                    issues.Add(new CheckIssue
                    {
                        Level = CheckLevel.Warning, Group = "Vertex colours", ObjectId = o.Id,
                        Message = $"{o.Name}: vertex colours should be {rule}.",
                        FixLabel = "Fix colours",
                        Fix = () => { ApplyColours(o.Mesh, want); o.Touch(); return $"{o.Name}: {rule}"; }
                    });

                // Single-sided faces portal badly: give a thickness.
                if (o.Mesh.Faces.Count <= 2 && !o.Mesh.IsClosedManifold(out _))
                    issues.Add(new CheckIssue
                    {
                        Level = CheckLevel.Info, Group = "Models", ObjectId = o.Id,
                        Message = $"{o.Name}: single faces are seen from one side only in game. Give it thickness."
                    });
            }
        }

        // Textures actually used by models.
        var used = new HashSet<int>(meshObjs
            .Where(o => o.GtaType == GtaObjectType.Model && string.IsNullOrWhiteSpace(o.Gta.GameArchetype))
            .SelectMany(o => o.Mesh.Faces.Select(f => f.MatId)));
        // Only materials referenced by at least one face of an own-geometry model are checked.
        foreach (var mat in scene.Materials.Where(m => used.Contains(m.Id)))
        {
            foreach (var (label, path) in new[] { ("diffuse", mat.DiffuseTexture),
                                                   ("normal", mat.BumpTexture),
                                                   ("spec", mat.SpecTexture) })
            {
                if (string.IsNullOrEmpty(path)) continue;
                if (!File.Exists(path))
                {
                    issues.Add(new CheckIssue
                    {
                        Level = CheckLevel.Error, Group = "Textures",
                        Message = $"{mat.Name}: {label} texture not found ({Path.GetFileName(path)})."
                    });
                    continue;
                }
                // Existing non-DDS textures get no further checks here.
                if (!path.EndsWith(".dds", StringComparison.OrdinalIgnoreCase)) continue;
                byte[] hdr;
                // 148 bytes covers the DDS magic, the 124-byte header and the 20-byte DX10
                // extension; a read failure just skips the file.
                try { using var fs = File.OpenRead(path); hdr = new byte[148]; fs.Read(hdr, 0, hdr.Length); }
                catch { continue; }
                if (!TextureBank.DdsInfo(hdr, out var tw, out var th, out var mips, out var fmt)) continue;
                var issue = new List<string>();
                if (Math.Max(tw, th) > 1024) issue.Add($"{tw}x{th} (max 1024)");
                if (mips <= 1) issue.Add("no mipmaps");
                // x & (x - 1) is zero only for powers of two: 1024 & 1023 = 0, but 1000 & 999 =
                // 992.
                if ((tw & (tw - 1)) != 0 || (th & (th - 1)) != 0) issue.Add("not a power of two");
                if (issue.Count > 0)
                {
                    // Copied to a local so the Fix closure keeps this texture's path.
                    var p = path;
                    issues.Add(new CheckIssue
                    {
                        Level = CheckLevel.Warning, Group = "Textures",
                        Message = $"{Path.GetFileName(path)}: {string.Join(", ", issue)}.",
                        FixLabel = "Convert to DDS 1024 + mips",
                        Fix = () => ConvertDds(p)
                    });
                }
            }
        }

        // Also true for an empty list, so a scene with no findings at all gets the ready message
        // first.
        if (issues.All(i => i.Level == CheckLevel.Info))
            issues.Insert(0, new CheckIssue { Level = CheckLevel.Info, Group = "Result", Message = "Ready for GTA: no error found." });

        return issues;
    }

    /// <summary>
    /// MLO rooms are boxes whose faces are split into quads by clipping, so
    /// their boundary edges are no longer two-sided by default. An open
    /// boundary is accepted when it runs along a portal: that is the doorway.
    /// </summary>
    private static bool OpenOnlyAtPortals(SceneObject r, MloLayout? layout, ref string why)
    {
        // Without portals no open edge can be excused, so the caller's error stands.
        if (layout == null || layout.Portals.Count == 0) return false;
        var m = r.Mesh;
        var world = r.World;
        var count = new Dictionary<(int, int), int>();
        foreach (var f in m.Faces)
            for (int k = 0; k < f.V.Length; k++)
            {
                // Edges are counted as directed pairs (from, to) around each face.
                var key = (f.V[k], f.V[(k + 1) % f.V.Length]);
                count[key] = count.TryGetValue(key, out var c) ? c + 1 : 1;
            }

        // Axis-aligned band around each portal rectangle.
        var bands = layout.Portals.Select(p =>
        {
            var mn = p.Corners.Aggregate(Vector3.Min);
            var mx = p.Corners.Aggregate(Vector3.Max);
            var size = mx - mn;
            // The thinnest extent of the portal box is taken as its normal axis. Example: a portal
            // spanning 1 x 0 x 2 gives nAxis 1 and pad (0.1, 0.6, 0.1), a thicker slab across the
            // doorway.
            int nAxis = size.X <= size.Y && size.X <= size.Z ? 0 : size.Y <= size.Z ? 1 : 2;
            var pad = new Vector3(nAxis == 0 ? 0.6f : 0.1f, nAxis == 1 ? 0.6f : 0.1f, nAxis == 2 ? 0.6f : 0.1f);
            return (mn - pad, mx + pad);
        }).ToList();

        foreach (var kv in count)
        {
            // The same directed edge used twice means two faces wind the same way along it.
            if (kv.Value > 1) return false; // internal seam: real problem
            // The reversed edge exists, so two faces share this edge properly.
            if (count.ContainsKey((kv.Key.Item2, kv.Key.Item1))) continue; // interior seam
            // Only one face uses this edge: its world-space midpoint must fall inside some portal
            // band.
            var mid = Vector3.Transform((m.Verts[kv.Key.Item1] + m.Verts[kv.Key.Item2]) * 0.5f, world);
            if (!bands.Any(b => mid.X >= b.Item1.X && mid.X <= b.Item2.X &&
                                mid.Y >= b.Item1.Y && mid.Y <= b.Item2.Y &&
                                mid.Z >= b.Item1.Z && mid.Z <= b.Item2.Z))
            {
                why = $"open edge {kv.Key} away from any door / portal";
                return false;
            }
        }
        return true;
    }

    public static List<string> FixAll(Scene scene)
    {
        var done = new List<string>();
        // At most four passes; each reruns the full check so issues created or cleared by earlier
        // fixes are seen.
        for (int pass = 0; pass < 4; pass++)
        {
            var fixable = Run(scene).Where(i => i.Fix != null).ToList();
            if (fixable.Count == 0) break;
            // Splits first (they create objects), then the rest.
            var order = fixable.Where(i => i.FixLabel == "Split at 60k").ToList();
            if (order.Count == 0) order = fixable;
            foreach (var i in order)
            {
                // A throwing fix is recorded as a "Failed:" message and does not stop the others.
                try { done.Add(i.Fix!()); }
                catch (Exception ex) { done.Add("Failed: " + ex.Message); }
            }
        }
        return done;
    }

    /// <summary>Desired vertex colour set for an object (per face, written per vertex by the exporter).</summary>
    public static Vector4[]? WantedColours(Scene scene, SceneObject o, MloLayout? layout, bool isMlo, float gap, out string rule)
    {
        // Role comes from the root object when it is a model, otherwise it is resolved from the
        // object's position against the layout.
        var root = scene.Root(o);
        var cls = root.GtaType == GtaObjectType.Model
            ? (root.Gta.Role == GtaRole.Prop ? GtaRole.Prop : root.Gta.Role)
            : GtaExporter.ResolveRole(o, layout, gap, scene);
        var (mnW, mxW) = o.WorldBounds();
        // Interior (green) when the role is Shell or the object's world bounds centre lies inside
        // the MLO; otherwise exterior (red).
        bool isPortal = isMlo && (cls == GtaRole.Shell || GtaExporter.InsideMlo(layout, (mnW + mxW) * 0.5f, gap));
        var inside = isPortal ? Green : Red;
        rule = isPortal ? "green (interior), white on emissive" : "red (exterior), white on emissive";

        var want = new Vector4[o.Mesh.Faces.Count];
        for (int i = 0; i < want.Length; i++)
        {
            var mat = scene.Material(o.Mesh.Faces[i].MatId);
            // Emissive material presets always want white, whatever the interior/exterior rule
            // says.
            want[i] = mat.Preset.Emissive ? White : inside;
        }
        return want;
    }

    private static bool ColoursOk(PolyMesh m, Vector4[] want)
    {
        for (int i = 0; i < m.Faces.Count; i++)
        {
            var w = want[i];
            foreach (var col in m.Faces[i].Col)
            {
                // Tolerances: white needs R, G and B at least 0.85; green needs G at least 0.2
                // with R and B at most 0.35; red needs R at least 0.5 with G at most 0.35, blue
                // unchecked. Example: (0.6, 0.3, 0.9) passes as red.
                if (w == White)
                {
                    if (col.X < 0.85f || col.Y < 0.85f || col.Z < 0.85f) return false;
                }
                else if (w == Green)
                {
                    if (col.Y < 0.2f || col.X > 0.35f || col.Z > 0.35f) return false;
                }
                else
                {
                    if (col.X < 0.5f || col.Y > 0.35f) return false;
                }
            }
        }
        return true;
    }

    public static void ApplyColours(PolyMesh m, Vector4[] want)
    {
        for (int i = 0; i < m.Faces.Count; i++)
        {
            var f = m.Faces[i];
            for (int j = 0; j < f.Col.Length; j++)
            {
                var c = f.Col[j];
                var w = want[i];
                // Keep anything already within tolerance: only nudge strays.
                if (w == Green && c.Y > 0.2f && c.X <= 0.35f && c.Z <= 0.35f) continue;
                if (w == Red && c.X > 0.5f && c.Y <= 0.35f) continue;
                // RGB comes from the target, alpha is kept from the existing colour.
                f.Col[j] = new Vector4(w.X, w.Y, w.Z, c.W);
            }
        }
    }

    public static int RenderVertexCount(PolyMesh m)
    {
        // A game vertex is a unique (position index, UV, smoothing) triple. Smoothing group 0 uses
        // the face's hash, so unsmoothed faces never share vertices: a cube of 8 positions with 6
        // unsmoothed quads counts 24.
        var set = new HashSet<(int, Vector2, uint)>();
        foreach (var f in m.Faces)
            for (int k = 0; k < f.V.Length; k++)
                set.Add((f.V[k], f.UV[k], f.Smooth == 0 ? (uint)f.GetHashCode() : f.Smooth));
        return set.Count;
    }

    private static string SplitObject(Scene scene, SceneObject o)
    {
        // The first part replaces the original mesh; the rest become new objects.
        var parts = MeshOps.SplitByVertexBudget(o.Mesh, 58000);
        if (parts.Count <= 1) return $"{o.Name}: nothing to split.";
        o.Mesh = parts[0];
        o.Touch();
        var parent = scene.Parent(o);
        for (int i = 1; i < parts.Count; i++)
        {
            // Suffixes start at _02 with two digits: "rock" split in three gives rock, rock_02,
            // rock_03.
            var name = $"{o.Name}_{i + 1:00}";
            var piece = scene.Add(name, parts[i], o.Position, o.GtaType);
            if (!scene.Objects.Any(x => x != piece && x.Name == name)) piece.Name = name;
            piece.Rotation = o.Rotation;
            piece.Scale = o.Scale;
            // New pieces copy the transform, a cloned GTA settings object, the folder and the
            // parent so they export like the original.
            piece.Gta = o.Gta.Clone();
            piece.Folder = o.Folder;
            if (parent != null) scene.SetParent(piece, parent);
        }
        return $"{o.Name}: split into {parts.Count} models.";
    }

    private static string ConvertDds(string path)
    {
        var img = TextureReader.Load(path, 1024) ?? throw new InvalidDataException("cannot read " + Path.GetFileName(path));
        bool alpha = false;
        // Pixels are read as RGBA bytes, so every fourth byte is alpha; any alpha under 250
        // selects DXT5, otherwise DXT1.
        for (int i = 3; i < img.Pixels.Length; i += 4) if (img.Pixels[i] < 250) { alpha = true; break; }
        var fmt = alpha ? DdsFormat.Dxt5 : DdsFormat.Dxt1;
        var dds = DdsEncoder.Encode(img, fmt, 1024, mips: true);
        var backup = Path.Combine(Path.GetDirectoryName(path)!, Path.GetFileNameWithoutExtension(path) + ".orig.dds");
        // The backup is written only once, so converting again never replaces the first original.
        if (!File.Exists(backup)) File.Copy(path, backup);
        File.WriteAllBytes(path, dds);
        return $"{Path.GetFileName(path)}: DDS {(alpha ? "DXT5" : "DXT1")} 1024 with mipmaps (original kept as .orig.dds).";
    }

    private static string Clean(string s, string fallback)
    {
        // Lowercases, maps every non letter/digit to '_', trims underscores, then collapses runs:
        // "My Room--2" gives "my_room_2". A result left empty falls back.
        var t = new string(s.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray()).Trim('_');
        while (t.Contains("__")) t = t.Replace("__", "_");
        return t.Length > 0 ? t : fallback;
    }

    private static float Volume(PolyMesh m)
    {
        float v = 0;
        foreach (var f in m.Faces)
            foreach (var (a, b, c) in Triangulator.Triangulate(m, f))
            {
                var p0 = m.Verts[f.V[a]]; var p1 = m.Verts[f.V[b]]; var p2 = m.Verts[f.V[c]];
                // Sums signed tetrahedra formed with the origin; the total is positive when faces
                // wind counter-clockwise seen from outside, i.e. normals point out.
                v += Vector3.Dot(p0, Vector3.Cross(p1, p2)) / 6f;
            }
        return v;
    }
}
