/*
 * Nested types for the editor. ScriptGlobals is a reflection bridge: console commands use it to
 * call, read and write members of EditorApp by name, and it can list those members, acting on the
 * instance held in a. The other classes mostly carry state that EditorApp code fills and reads,
 * such as pending imports, open interiors, modal mesh tools, archetype loads, addons and
 * selections. Two of them manage resources of their own. HiCache releases its GPU buffers on
 * Dispose, and Occluder transforms vertices when it is constructed but builds triangles only when
 * they are first read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using WelreTo.Core.Gta.Game;
using WelreTo.Core.Gta.Map;
using WelreTo.Core.IO;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.Core.Splats;
using WelreTo.Core.Tools.Interior;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, WelreTo.Core.Addons.IAddonHost
{
    /// <summary>What a console command implements against. `Members(filter)` lists the members
    /// available — method names (Invoke) or properties/fields (Get/Set) — and arguments are
    /// passed positionally, omitted ones falling back to their declared default.</summary>
    public sealed partial class ScriptGlobals
    {
        /// <summary>
        /// Looks up candidate methods by name on EditorApp, whether public, non-public, instance or
        /// static. A method qualifies if it takes at least as many parameters as were supplied and
        /// every parameter past those has a default. For example, given M(int x, bool y = true),
        /// the call Invoke("M", 5) qualifies, while a method with two required parameters does not.
        /// </summary>
        public object Invoke(string method, params object[] args)
        {
            var overloads = typeof(EditorApp).GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                .Where(m => m.Name == method && m.GetParameters().Length >= args.Length && m.GetParameters().Skip(args.Length).All(p => p.HasDefaultValue)).ToList();
            // Reaching this line means no method had both the name and a parameter list that the
            // supplied arguments can fill.
            if (overloads.Count == 0) throw new MissingMethodException(nameof(EditorApp) + "." + method);
            // Prefer the overload whose provided arguments match the given types; otherwise the first.
            var mi = overloads.FirstOrDefault(m => m.GetParameters().Take(args.Length).Select((p, i) => args[i] == null || p.ParameterType.IsInstanceOfType(args[i])).All(x => x)) ?? overloads[0];
            var prms = mi.GetParameters();
            // Supplied arguments fill the leading parameters by position, and declared defaults
            // fill the rest, so Invoke("M", 5) passes (5, true). No type conversion is done, so a
            // value of the wrong runtime type makes MethodInfo.Invoke throw an ArgumentException.
            var go = prms.Select((p, i) => i < args.Length ? args[i] : p.DefaultValue).ToArray();
            // Static methods get a null target, and instance methods run on a. Exceptions thrown
            // inside the called method come back wrapped in a TargetInvocationException.
            return mi.Invoke(mi.IsStatic ? null : a, go);
        }
        /// <summary>
        /// Searches fields before properties, instance members only, so a static member of
        /// EditorApp cannot be read here.
        /// </summary>
        public object Get(string member) =>
            typeof(EditorApp).GetField(member, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.GetValue(a)
            ?? typeof(EditorApp).GetProperty(member, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.GetValue(a)
            ?? throw new MissingMemberException(nameof(EditorApp) + "." + member);
        /// <summary>
        /// Writes a field if one has that name, and otherwise a writable property. A read-only
        /// property ends in MissingMemberException just as an unknown name does.
        /// </summary>
        public void Set(string member, object value)
        {
            var f = typeof(EditorApp).GetField(member, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            if (f != null) { f.SetValue(a, value); return; }
            var p = typeof(EditorApp).GetProperty(member, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            if (p != null && p.CanWrite) { p.SetValue(a, value); return; }
            throw new MissingMemberException(nameof(EditorApp) + "." + member);
        }
        /// <summary>
        /// An empty filter matches every name, because Contains("") is always true. DeclaredOnly
        /// keeps inherited members out. Names starting with "&lt;" or with get_ or set_ are
        /// dropped, which hides generated backing members and property accessors. Methods are shown
        /// as "ReturnType Name(Type param, ...)" and anything else as "MemberType Name". The
        /// results are de-duplicated, sorted, and capped at 300 lines.
        /// </summary>
        public string Members(string contains = "") =>
            string.Join("\n",
                typeof(EditorApp).GetMembers(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.DeclaredOnly)
                    .Where(m => m.Name.Contains(contains, StringComparison.OrdinalIgnoreCase) && !m.Name.StartsWith("<") && !m.Name.StartsWith("get_") && !m.Name.StartsWith("set_"))
                    .Select(m => m is System.Reflection.MethodInfo mi ? $"{mi.ReturnType.Name} {m.Name}({string.Join(", ", mi.GetParameters().Select(p => p.ParameterType.Name + " " + p.Name))})" : (m.MemberType + " " + m.Name)).Distinct().OrderBy(s => s).Take(300));
    }
    private sealed class CubeProjState
    {
        /// <summary>
        /// Each entry pairs a face index with a set of vertex indices.
        /// </summary>
        public List<(int face, HashSet<int> verts)> Targets = new();
        public float OffU, OffV, Rotation, SizeU = 2f, SizeV = 2f;
        public bool Lock = true, World = true;
        public int MaterialId = -1;
    }
    public sealed class KeymapFile
    {
        public string Base { get; set; }
        public Dictionary<string, string> Keys { get; set; }
        public List<string> Free { get; set; }
    }

    /// <summary>An import running off the UI thread.</summary>
    private sealed class PendingImport
    {
        public string Path;
        /// <summary>
        /// At, Rot and Scale are nullable so that "not given" can be told apart from a zero or
        /// identity value.
        /// </summary>
        public Vector3? At;
        public Quaternion? Rot;
        public Vector3? Scale;
        public Task<ImportResult> Task;
        public Stopwatch Sw;
    }

    private sealed class HiCache : IDisposable
    {
        public int ObjId = -1, Version = -1;
        public long Sig;
        public SubObject Level;
        public SharpDX.Direct3D11.Buffer Tris, Lines;
        public int TriCount, LineCount;
        /// <summary>
        /// Nulling the buffers after releasing them lets Dispose run again without a second
        /// release, and zeroing the counts leaves nothing to draw from the emptied cache.
        /// </summary>
        public void Dispose() { Tris?.Dispose(); Lines?.Dispose(); Tris = Lines = null; TriCount = LineCount = 0; }
    }
    /// <summary>An occluder: its object's vertices in world space and, built on first use, its triangles.</summary>
    private sealed class Occluder
    {
        public Occluder(SceneObject o)
        {
            var m = o.Mesh;
            var wm = o.World;
            Obj = o;
            Wv = new Vector3[m.Verts.Count];
            // Large meshes are transformed on the thread pool in blocks of 8192 vertices. The
            // count (n + 8191) / 8192 is the ceiling of n / 8192. For 20000 vertices that gives 3
            // blocks: 0–8191, 8192–16383 and 16384–19999.
            if (Wv.Length >= 20000)
            {
                Parallel.For(0, (Wv.Length + 8191) / 8192, b =>
                {
                    // Each block writes only its own index range of Wv, so blocks never touch the
                    // same element and need no locking. Min clamps the last block to the array
                    // length.
                    for (int i = b * 8192, end = Math.Min(Wv.Length, (b + 1) * 8192); i < end; i++) Wv[i] = Vector3.Transform(m.Verts[i], wm);
                });
            }
            else for (int i = 0; i < Wv.Length; i++) Wv[i] = Vector3.Transform(m.Verts[i], wm);
        }
        public Vector3[] Wv;            // world vertices
        public SceneObject Obj;
        private List<(int, int, int)> tris;
        /// <summary>
        /// Triangulated on first read and then cached, so edits made to Obj.Mesh afterwards do not
        /// show up here. The getter has no locking, so two threads reading it for the first time at
        /// once could each start building the list.
        /// </summary>
        public List<(int, int, int)> Tris
        {
            get
            {
                if (tris == null)
                {
                    tris = new List<(int, int, int)>();
                    var m = Obj.Mesh;
                    foreach (var f in m.Faces)
                        foreach (var (a, b, c) in Triangulator.Triangulate(m, f))
                            tris.Add((f.V[a], f.V[b], f.V[c]));
                }
                return tris;
            }
        }
    }
    private sealed class IaBuilding
    {
        public string Name;
        public uint Hash;
        public List<Vector3> Tris = new();
        public List<(string mat, string tex)> Mats = new();
        public int[] TriMat;
        public int Entrance = -1;
        public Matrix4x4 World;
        public int ObjectId = -1;
        public BuildingAnalysis An;
        public ArchLoad Load;
        public bool Map;
        public List<Vector3> Doors;
        public float? Ground;
    }

    private sealed class OpenInterior
    {
        public MloDocument Doc;
        public int InstanceId;
        public Vector3 Pos;
        public Quaternion Rot = Quaternion.Identity;
        public string Folder;
        public bool Auto;
        public bool Hidden;
        public string FilePath;
        public readonly Dictionary<MloEntity, int> ObjOf = new();
        public readonly Dictionary<int, (Vector3 local, Quaternion rot, Vector3 world)> Placed = new();
    }
    private sealed class ModeState
    {
        public Scene Scene;
        public UndoStack Undo;
        public Camera[] Cams;
        public bool Dirty;
        public bool Maximized;
        public int ActiveViewport;
        public HashSet<int> Selected = new();
        public int ActiveId = -1;
        public Dictionary<int, PolySelection> SubSel = new();
    }
    private sealed class ArchSlot
    {
        public uint Hash;
        public string Name;
        public GameAsset Asset;
        public int State;
        public PolyMesh Mesh;
        public Task<ArchLoad> Task;
        public string Error;
        public bool Seen;
        /// <summary>
        /// The default bounds are a 1 × 1 box centred on the origin in X and Y, running from Z = 0
        /// to Z = 1. They stay in use until other values are assigned.
        /// </summary>
        public Vector3 Min = new Vector3(-0.5f,-0.5f,0f), Max = new Vector3(0.5f,0.5f,1f);
        /// <summary>
        /// MaxValue is the starting value for slots whose priority has not been set.
        /// </summary>
        public float Priority = float.MaxValue;
        public int Ver;
        public bool GpuOnly;
        public double LastUsed;
    }
    /// <summary>What a finished archetype load hands back.</summary>
    private sealed class ArchLoad
    {
        public string Why;
        public ImportResult R;
        public PolyMesh Mesh;
        public List<RenderGroup> Groups;
        public List<(SharpDX.Direct3D11.Buffer, SharpDX.Direct3D11.Buffer, int)> Gpu;
        public Vector3 Min, Max;
    }
    private sealed class OccLayerMap
    {
        public string Name;
        public List<MapOccluderBox> Boxes;
        public List<MapOccludeModel> Models;
        public Vector3 Min, Max;
    }
    private sealed class PendingPlace
    {
        public Scene Src;
        public string Label;
        public string Folder;
        public string Ytyp;
        public int Mode;
        public Matrix4x4? FromYmap;
        public int Matched;
        public int Roots;
        public List<string> Ymaps = new();
        public int Pick = -1;
        public string Info = "";
    }
    private sealed class InstGroup
    {
        public SceneObject Template;
        public int Count;
        /// <summary>
        /// The arrays start with 64 slots, and only the first Count entries of Worlds, Objs and
        /// Ents are meaningful. The three arrays are read in parallel by index.
        /// </summary>
        public Matrix4x4[] Worlds = new Matrix4x4[64];
        public SceneObject[] Objs = new SceneObject[64];
        public int[] Ents = new int[64];
    }
    private sealed class FarInfo
    {
        public float LodDist2;
        public float ChildLodDist2;
        public int Level;
        public int KidMask;
        public int ParentLevel = -1;
        /// <summary>
        /// A KidMask of zero means no child bits are set. A ParentLevel of -1, the default, is what
        /// HasParent reads as "no parent".
        /// </summary>
        public bool HasKids => KidMask != 0;
        public bool HasParent => ParentLevel >= 0;
    }
    private sealed class LastMeshOp
    {
        public ModalKind Kind;
        public SceneObject Obj;
        public PolyMesh BaseMesh;
        public PolySelection BaseSel;
        public float Value;
        public bool Flip;
        public int Version;
        public int Repeat = 1;
        public int Segments = 1;
    }
    private sealed class ModalState
    {
        public ModalKind Kind;
        public Viewport Vp;
        public Vector2 MouseStart;
        public Vector3 Pivot;
        public Vector2 PivotScreen;
        public bool Local;
        public bool Plane;
        public float AngleAcc;
        public float LastAngle;
        public PolyMesh BaseMesh;
        public PolySelection BaseSel;
        public SceneObject Obj;
        public Vector3 Normal;
        public float D0;
        public PolyMesh XMesh;
        public List<(int, Vector3)> XMoved;
        public int[] XRing;
        public int[] XVerts;
        public float XApplied;
        public bool BaseClosed;
        public bool Broke;
        public EdgeKey? Hover;
        public int Axis = -1;
        public string Num = "";
        /// <summary>
        /// Global holds the fixed world axes, while LocalAxes starts out equal to them and can be
        /// replaced with an object's own axes.
        /// </summary>
        public Vector3[] Global = { Vector3.UnitX, Vector3.UnitY, Vector3.UnitZ };
        public Vector3[] LocalAxes = { Vector3.UnitX, Vector3.UnitY, Vector3.UnitZ };
        /// <summary>
        /// Local picks which axis set is active. Axis indexes into the result, and its default of
        /// -1 means no axis is chosen.
        /// </summary>
        public Vector3[] Axes => Local ? LocalAxes : Global;
        public float LastValue = float.NaN;
        public List<(Vector3, Vector3)> Preview = new();
        public string Header = "";
    }
    private sealed class PlayShape
    {
        public Vector3[] Tris;
        public Vector3 Min, Max;
        public Vector3[] ChunkMin, ChunkMax;
    }
    private sealed class LoadedAddon
    {
        public string File;
        public string Name;
        public string Version;
        public string Author;
        public string Description;
        public string Error;
        public WelreTo.Core.Addons.ISolrotixAddon Instance;
        public bool Registered;
        public readonly List<string> Commands = new();
        /// <summary>
        /// Each panel is stored as a label paired with the action to run for it, kept alongside the
        /// command names registered by the addon.
        /// </summary>
        public readonly List<(string, Action)> Panels = new();
    }
    private sealed class UvMap
    {
        public int Face;
        public Vector3 C, T, B, U, V;
        public int SourceObj;
    }
    private sealed class SelState
    {
        public HashSet<int> Sel;
        public int Active;
        public SubObject Level;
        public PolySelection Sub;
        public long Stamp;
    }
    private sealed class StTest
    {
        public string Name;
        public Func<IEnumerable<object>> Body;
        public bool Failed;
        public bool Done;
        public long Ms;
        public List<string> Lines = new();
    }
    private sealed class PendingSplat
    {
        public string Path;
        public Vector3? At;
        public Task<SplatCloud> Task;
    }
    private sealed class UpdateInfo
    {
        public string Version { get; set; }
        public string Setup { get; set; }
        public long Size { get; set; }
        public string Sha256 { get; set; }
        public string Notes { get; set; }
    }
}
