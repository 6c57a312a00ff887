/*
 * Holds a procedural material as a graph of nodes and links and evaluates it per texel into base
 * colour, roughness, height and metallic. Add, Link and Remove edit the lists and call Changed,
 * which drops the cached lookup and bumps Version. Evaluate pulls values backwards from the Output
 * node: each input follows its link to the source node's output, computed by Calc and memoised for
 * that call only. The lookup is built lazily under a lock and published through a volatile field,
 * so later calls reuse one snapshot until the next change.
 */
using System.Text.Json.Serialization;
using System.Numerics;
namespace WelreTo.Core.Paint;

/// <summary>Graph of node instances. The Output node cannot be removed.</summary>
public sealed class NodeGraph {
    /// <summary>
    /// Plain lists edited directly; code that edits them without these methods must call Changed,
    /// or Evaluate keeps using the old lookup.
    /// </summary>
    public List<GNode> Nodes = new();
    public List<GLink> Links = new();
    /// <summary>
    /// Ids come from this counter only and are never reused after removal, so links by id stay
    /// unambiguous.
    /// </summary>
    public int NextId = 1;
    public Vector2 Pan;
    // lookup cache: rebuilt only when the graph changes, not every frame
    [JsonIgnore] private readonly object lookupLock = new();
    [JsonIgnore] private volatile Lookup lookup;
    /// <summary>
    /// Bumped on every Changed; not serialised, so it restarts at zero for a loaded or copied
    /// graph.
    /// </summary>
    [JsonIgnore] public int Version;

    public GNode Add(string type, Vector2 pos) {
        var d = NodeTypes.Get(type);
        // Parameters start from the type's defaults in NodeTypes.
        var n = new GNode { Id = NextId++, Type = type, Pos = pos, C1 = d.C1, C2 = d.C2, A = d.A, B = d.B, S = d.S, Mode = d.Mode };
        Nodes.Add(n);
        Changed();
        return n;
    }
    public GNode Find(int id) => Nodes.FirstOrDefault(n => n.Id == id);
    /// <summary>
    /// Refuses self-links and links that would close a loop, then replaces any existing link into
    /// the same input. Node ids are not checked here; Index later skips links whose endpoints are
    /// missing.
    /// </summary>
    public bool Link(int fromNode, int fromOut, int toNode, int toIn) {
        if (fromNode == toNode) return false;
        if (DependsOn(fromNode, toNode)) return false;             // would create a cycle
        Links.RemoveAll(l => l.ToNode == toNode && l.ToIn == toIn); // one link per input
        Links.Add(new GLink { FromNode = fromNode, FromOut = fromOut, ToNode = toNode, ToIn = toIn });
        Changed();
        return true;
    }
    /// <summary>
    /// Depth-first search upstream from node. Example: with A→B present, Link(B, A) asks whether B
    /// depends on A; it does, so the link is refused.
    /// </summary>
    private bool DependsOn(int node, int target) {
        // does 'node' transitively depend on 'target'? (then target->node would close a loop)
        var seen = new HashSet<int>(); var stack = new Stack<int>(); stack.Push(node);
        while (stack.Count > 0) {
            int cur = stack.Pop();
            if (cur == target) return true;
            if (!seen.Add(cur)) continue;
            foreach (var l in Links) if (l.ToNode == cur) stack.Push(l.FromNode);
        }
        return false;
    }
    public void Remove(GNode n) {
        // The Output node is silently kept, since Evaluate needs it.
        if (n.Type == "Output") return;
        Nodes.Remove(n);
        // Links on either side of the node go with it, so no link refers to a removed id.
        Links.RemoveAll(l => l.FromNode == n.Id || l.ToNode == n.Id);
        Changed();
    }
    public NodeGraph Copy() {
        // Nodes are member-wise copies and links are new objects, so editing the copy leaves this
        // graph untouched; the copy starts with no lookup and Version zero.
        var g = new NodeGraph { NextId = NextId, Pan = Pan };
        foreach (var n in Nodes) g.Nodes.Add(n.Copy());
        foreach (var l in Links) g.Links.Add(new GLink { FromNode = l.FromNode, FromOut = l.FromOut, ToNode = l.ToNode, ToIn = l.ToIn });
        return g;
    }
    public static NodeGraph Starter() {
        var g = new NodeGraph();
        var noise = g.Add("Noise", new Vector2(20, 40));
        var ramp = g.Add("Color ramp", new Vector2(250, 40));
        var outN = g.Add("Output", new Vector2(480, 40));
        // Default chain: Noise into the ramp's first input, ramp into Output's base-colour input.
        g.Link(noise.Id, 0, ramp.Id, 0);
        g.Link(ramp.Id, 0, outN.Id, 0);
        return g;
    }

    // ---------- evaluation (per texel) ----------
    public void Changed() { lookup = null; Version++; }
    private Lookup Index() {
        // Fast path without locking; the check is repeated inside the lock so two threads don't
        // both build.
        var l = lookup; if (l != null) return l;
        lock (lookupLock) {
            if (lookup != null) return lookup;
            var byId = new Dictionary<int, GNode>();
            foreach (var n in Nodes) byId[n.Id] = n;
            var linkTo = new Dictionary<(int, int), GLink>();
            // If two links name the same input, the later one wins.
            foreach (var lk in Links) if (byId.ContainsKey(lk.FromNode) && byId.ContainsKey(lk.ToNode)) linkTo[(lk.ToNode, lk.ToIn)] = lk;
            var built = new Lookup { ById = byId, LinkTo = linkTo, Output = Nodes.FirstOrDefault(n => n.Type == "Output") };
            lookup = built;
            return built;
        }
    }
    /// <summary>Returns (base, roughness, height, metallic) at a texel, or null if there is no Output node.</summary>
    public (Vector3 Base, float Rough, float Height, float Metal)? Evaluate(TextureSet ts, int t) {
        var lk = Index();
        var output = lk.Output;
        if (output == null) return null;
        var byId = lk.ById; var linkTo = lk.LinkTo;
        // Fresh per call, since results depend on the texel.
        var memo = new Dictionary<(int, int), Vector3>();
        Vector3 Input(GNode n, int i, Vector3 dflt) {
            if (!linkTo.TryGetValue((n.Id, i), out var lk)) return dflt;
            var src = byId[lk.FromNode];
            return Out(src, lk.FromOut);
        }
        Vector3 Out(GNode n, int o) {
            if (memo.TryGetValue((n.Id, o), out var hit)) return hit;
            // Seeding zero before computing makes a node reached again through a loop read zero
            // instead of recursing without end.
            memo[(n.Id, o)] = Vector3.Zero; // cycle guard
            var v = Calc(ts, t, n, o, (i, d) => Input(n, i, d));
            memo[(n.Id, o)] = v; return v;
        }
        var basev = Input(output, 0, new Vector3(0.5f));
        // Unlinked scalar channels use defaults: roughness from the Output node's A, metallic from
        // its B, height 0.5. Only the X component of a linked value is used.
        var roughv = Input(output, 1, new Vector3(output.A)).X;
        var heightv = Input(output, 2, new Vector3(0.5f)).X;
        var metalv = Input(output, 3, new Vector3(output.B)).X;
        var baseClamped = Vector3.Clamp(basev, Vector3.Zero, Vector3.One);
        return (baseClamped, Math.Clamp(roughv, 0f, 1f), Math.Clamp(heightv, 0f, 1f), Math.Clamp(metalv, 0f, 1f));
    }

    private static Vector3 G(float v) => new(v);
    private static float Luma(Vector3 c) => c.X * 0.2126f + c.Y * 0.7152f + c.Z * 0.0722f;
    private static Vector3 Calc(TextureSet ts, int t, GNode n, int o, Func<int, Vector3, Vector3> inp) {
        var m = ts.Map;
        var pos = m.Pos[t]; var nrm = m.Nrm[t];
        switch (n.Type) {
            // ---------- generators ----------
            case "Value": return G(n.A);
            case "Color": return n.C1;
            case "Mesh":
                switch (o) {
                    case 0: return G(1f - m.Ao[t]);                                  // Occlusion
                    case 1: return G(MathF.Max(0f, m.Curv[t]));                      // Convex
                    case 2: return G(MathF.Max(0f, -m.Curv[t]));                     // Concave
                    case 3: return G(nrm.Z * 0.5f + 0.5f);                            // Normal.Z
                    // Heights are normalised over the mesh bounds, with the span floored at 1e-5
                    // so a flat mesh does not divide by zero.
                    default: return G(Math.Clamp((pos.Z - m.Min.Z) / MathF.Max(m.Max.Z - m.Min.Z, 1e-5f), 0f, 1f)); // Height
                }
            case "Noise": return G(ProcTex.Perlin(pos, n.S, n.A, n.B, n.C1.X, n.Mode));
            case "Voronoi": {
                var (f1, f2, cid) = ProcTex.Voronoi(pos, n.S, 1f, n.Mode);
                switch (o) {
                    case 0: return G(cid);                                             // Color ID
                    // Edges: 1 - f2/A clamped, with A floored at 0.001; larger A widens the bright
                    // band.
                    case 1: return G(1f - MathF.Min(1f, f2 / MathF.Max(n.A, 0.001f))); // Edges
                    default: return G(f1);                                             // F1 distance
                }
            }
            // Mode is clamped into 1..8 before casting to FillPattern.
            case "Pattern": return G(ProcTex.Pattern((FillPattern)Math.Clamp(n.Mode, 1, 8), pos, nrm, n.S, 0, 4f));
            case "Bricks": {
                var (pat, mort) = ProcTex.Brick(ProcTex.PlaneUv(pos, nrm), n.S, n.A, 0.1f, 0.5f, 0.25f, 0.5f, 2, 1f, 2);
                return o == 0 ? G(pat) : G(mort);                                     // Pattern | Mortar
            }
            // ---------- adjust ----------
            case "Color ramp": {
                float lum = Luma(inp(0, new Vector3(0.5f)));
                float lo = n.A, hi = MathF.Max(n.B, lo + 0.001f);
                // Maps luminance between A and B to the two colours; with A = 0.2, B = 0.6 and
                // luminance 0.4, f = 0.5 gives the midpoint. B is kept at least 0.001 above A.
                float f = Math.Clamp((lum - lo) / (hi - lo), 0f, 1f);
                return Vector3.Lerp(n.C1, n.C2, f);
            }
            case "Mix": {
                // Unlinked A and B fall back to the node's colours; the factor is the luminance of
                // input 2, clamped to 0..1.
                var a = inp(0, n.C1); var b = inp(1, n.C2); var f = Math.Clamp(Luma(inp(2, G(n.A))), 0f, 1f);
                return TextureSet.BlendPublic(a, b, f, (PaintBlend)Math.Clamp(n.Mode, 0, Enum.GetValues<PaintBlend>().Length - 1));
            }
            case "Math": {
                var a = inp(0, G(n.A)); var b = inp(1, G(n.B));
                return n.Mode switch {
                    0 => a + b, 1 => a - b, 2 => a * b,                                   // add, sub, multiply
                    3 => Vector3.Max(a, b), 4 => Vector3.Min(a, b),                       // max, min
                    5 => new Vector3(MathF.Pow(MathF.Max(a.X, 0), b.X), MathF.Pow(MathF.Max(a.Y, 0), b.X), MathF.Pow(MathF.Max(a.Z, 0), b.X)), // power
                    6 => Vector3.One - a,                                                 // 1 - A
                    _ => Vector3.Clamp((a - new Vector3(0.5f)) * MathF.Max(b.X, 0f) + new Vector3(0.5f), Vector3.Zero, Vector3.One), // contrast
                };
            }
            case "Levels": {
                var a = inp(0, G(0.5f)); var lo = n.A; var hi = MathF.Max(n.B, lo + 0.001f); var g = MathF.Max(n.S, 0.01f);
                // Remaps lo..hi to 0..1, then applies gamma 1/S: with lo 0, hi 1, S 2, an input of
                // 0.25 becomes 0.5.
                float L(float x) => MathF.Pow(Math.Clamp((x - lo) / (hi - lo), 0f, 1f), 1f / g);
                return new Vector3(L(a.X), L(a.Y), L(a.Z));
            }
            // ---------- warp ----------
            case "Warp": {
                var w = ProcTex.Warp(pos, n.A, n.S, n.Mode);
                // Output 0 is Perlin noise at the warped position; any other output is the Voronoi
                // cell id there.
                return o == 0 ? G(ProcTex.Perlin(w, n.B, 4f, 0.5f, 0, n.Mode)) : G(ProcTex.Voronoi(w, n.B, 1f, n.Mode).Item3);
            }
            // Unknown types, including Output used as a source, give zero.
            default: return Vector3.Zero;
        }
    }
    // ---------- lookup cache ----------
    private sealed class Lookup {
        public Dictionary<int, GNode> ById;
        /// <summary>
        /// Keyed by (target node id, input index), so each input resolves to at most one link.
        /// </summary>
        public Dictionary<(int, int), GLink> LinkTo;
        public GNode Output;
    }
}
public sealed class GNode {
    public int Id; public string Type;
    public System.Numerics.Vector2 Pos;          // node-editor position
    public System.Numerics.Vector3 C1, C2;       // node params (color / color-ramp stops)
    public float S = 1f, A, B; public int Mode;  // scale, A, B, mode
    /// <summary>
    /// Every field is a value type or a string, so a member-wise clone shares nothing mutable.
    /// </summary>
    public GNode Copy() => (GNode)MemberwiseClone();
}
/// <summary>
/// Directed edge from a node's output index to another node's input index, identified by node id.
/// </summary>
public sealed class GLink { public int FromNode; public int FromOut; public int ToNode; public int ToIn; }
