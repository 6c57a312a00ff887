/*
 * Holds the constants, working fields, lookup tables and small adapter types that the rest of the
 * editor's partial class reads. Many fields are nullable tasks or buffers that stay null until
 * some background job or tool gesture fills them; for example, SendToServer sets sendTask and
 * PumpSend collects and clears it each frame. Most tables are read by index from combos and
 * buttons, so arrays that pair up by index must keep the same length and order. BrushHover,
 * CarSpot and CarSpotList use implicit conversions and alias properties, so tuple-shaped results
 * from elsewhere can be assigned and read under several names.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;

namespace WelreTo.Editor;

// The editor's state, tables and constants whose types the uses give but a plain reading of
// the assignments does not: set here one by one.
public sealed partial class EditorApp
{
    // Window messages and key codes the scripted input posts (winuser.h values).
    const int WM_MOUSEMOVE = 0x0200, WM_RBUTTONDOWN = 0x0204, WM_RBUTTONUP = 0x0205;
    /// <summary>
    /// MK_ values are bit flags OR-ed into a mouse message's wParam; a left drag with Shift held,
    /// for example, posts MK_LBUTTON | MK_SHIFT = 0x0005.
    /// </summary>
    const int MK_LBUTTON = 0x0001, MK_SHIFT = 0x0004, MK_MBUTTON = 0x0010;
    /// <summary>
    /// Virtual-key code for Shift, as sent with key messages rather than mouse flags.
    /// </summary>
    const int VK_SHIFT = 0x10;

    /// <summary>A size used across the editor's layout and tests: 1.5 (metres, pixels or a factor).</summary>
    internal const float CarSpotHeight = 1.5f;

    // First-person play: speeds in m/s, heights in metres.
    const float PlayWalk = 1.6f, PlayRun = 4.5f, PlaySprint = 7.5f, PlaySwim = 1.2f;
    /// <summary>
    /// PlayGravity is standard gravity in m/s², and PlayRadius is a horizontal size in metres like
    /// the heights.
    /// </summary>
    const float PlayEye = 1.62f, PlaySwimDepth = 1.2f, PlayRadius = 0.3f, PlayGravity = 9.81f;
    /// <summary>
    /// Unlike the play constants, this is a mutable instance field, so its value can change while
    /// the editor runs.
    /// </summary>
    float MaxFlySpeed = 600f;

    /// <summary>The material id the play-shape builder gives to walk-through surfaces.</summary>
    static readonly WelreTo.Core.Gta.GtaMaterial WalkThroughMarker = new() { Name = "walk_through" };

    /// <summary>Height of the timeline strip under the viewports, pixels.</summary>
    const float TimelineH = 150f;

    // Map-debug timing.
    const float MapDebug100ColCleanupDelaySec = 2f;
    /// <summary>
    /// The cleanup delay is a float in seconds but the dwell is a long in milliseconds, so
    /// comparing the two needs a unit conversion.
    /// </summary>
    const long MapDebug100ColDwellMs = 1500;

    /// <summary>Where the scripted self-tests write their shots and reports; null when no self-test runs.</summary>
    public static string? SelfTestDir;
    /// <summary>What the frame loop was doing last, for the hang and crash reports.</summary>
    public static string FrameStage = "";

    /// <summary>
    /// One static empty list shared by every caller and every editor, so nothing may add to it or
    /// every later reader would see those items.
    /// </summary>
    static readonly List<SceneObject> NoKids = new();

    (Vector2, Vector2)? assetPlace;
    Task<WelreTo.Core.Paint.BakeResult>? bakeTask;
    /// <summary>
    /// Null until InstallBridge runs; DrawBridgeHelp shows the server.cfg lines only once it is
    /// set.
    /// </summary>
    string? bridgeCfg;
    Vector3 cageN;
    float cageT0;
    CubeProjState? cubeProj;
    Vector2? ffdBox;
    Task? gameClassify;
    string? grabKind;
    Vector3? grabPoint;
    Vector3 grabPlanePoint, grabPlaneNormal;
    Task? iaLearnTask;
    /// <summary>The newest import still running, null once the import queue is empty.</summary>
    Task? importTask => pendingImports.Count > 0 ? pendingImports[^1].Task : null;
    string? keyCapture;
    Vector2? knifeA;
    (CreateKind Kind, int Id)? lastAdd;
    /// <summary>The last frame error, as the window caught it.</summary>
    public static string? LastFrameError;
    (Vector2 mouse, Vector3 snapped, Vector3 marker, string kind)? lastSnap;
    CancellationTokenSource? libBuildCancel;
    Task? libBuildTask;
    LibraryAction libraryAction;
    Vector3? linePlaneN;
    List<string>? modInteriors;
    List<(string arch, Vector3 pos, Quaternion rot, string eset, string folder, bool snap)>? modPending;
    Vector2 nodeAddAt;
    (int fromNode, int fromOut)? nodeDragFrom;
    readonly Dictionary<string, (Vector3 Min, Vector3 Max)> occBoundsCache = new();
    WelreTo.Core.Modifiers.OpeningRect? opBefore;
    string? openListedFor;
    (string Doc, int Index)? pendingCarSpot;
    (int Id, int Version, long Sig) pivotKey;
    List<(Vector2 A, Vector2 B, Vector2 C, Vector2 D, float z, string Kind)>? planFoot;
    double profTex0, profUp0;
    /// <summary>
    /// Non-null while a send runs, which makes SendToServer return at once; PumpSend takes the
    /// finished task's lines and sets it back to null.
    /// </summary>
    Task<List<string>>? sendTask;
    /// <summary>
    /// The last status line of a send, kept so the bridge help window can keep showing it after the
    /// status bar moves on.
    /// </summary>
    string? sendStatus;
    (float X, float Y, float W, float H) shelfRect;
    Vector3[]? snapHoverPts;
    Task? worldEntsTask;
    Task? worldSelTask;
    Task? worldTask;
    string? updateFile;
    List<(int Face, Vector2[] Uv)>? uvXfStart;
    readonly HashSet<int> selection = new();
    /// <summary>
    /// Static concurrent dictionaries: every editor instance shares them, and background tasks can
    /// read and write them without an outer lock.
    /// </summary>
    static readonly ConcurrentDictionary<uint, bool> yddDone = new();
    /// <summary>
    /// Maps each key to an object, so work on one key can lock that key alone.
    /// </summary>
    static readonly ConcurrentDictionary<uint, object> yddLocks = new();
    bool engineHiddenReady;
    /// <summary>What the running self-test waits for, until <see cref="stWaitUntil"/>.</summary>
    Func<bool>? stWait;

    // Tables that the panels show, in the order their combos and buttons index them.
    static readonly string[] PrefSections = { "Keymap", "Interface", "Import", "Texture library", "Tripo", "Add-ons", "Files", "GTA & FiveM", "Python & MCP" };
    static readonly string[] KeymapNames = { "Standard", "Industry Compatible" };
    /// <summary>
    /// Index-paired with PhotoQualityHints below, three entries each; a new quality needs a name
    /// and a hint at the same index.
    /// </summary>
    static readonly string[] PhotoQualityNames = { "Draft", "Good", "Best" };
    static readonly string[] PhotoQualityHints =
    {
        "Draft: few samples, quick, for checking the framing.",
        "Good: enough samples for most shots.",
        "Best: many samples, slow, for the final picture.",
    };
    static readonly string[] PhotoLightNames = { "Like the view", "Daylight", "Evening", "Night", "Studio" };
    /// <summary>
    /// Index-paired with PhotoLightNames, five entries each.
    /// </summary>
    static readonly string[] PhotoLightHints =
    {
        "Like the view: the viewport's hour, sun and lights.",
        "Daylight: high sun and blue sky.",
        "Evening: low warm sun and long shadows.",
        "Night: the scene's own lights only.",
        "Studio: soft even light from three sides.",
    };
    static readonly string[] PhotoSizeNames = { "1280 x 720", "1920 x 1080", "2560 x 1440", "3840 x 2160" };
    static readonly string[] NavNames = { "Walkable", "Road", "Pavement", "Water", "Steep", "Blocked" };
    /// <summary>
    /// One RGBA colour per entry of NavNames at the same index, six each, all with full alpha.
    /// </summary>
    static readonly Vector4[] NavColours =
    {
        new(0.3f, 0.9f, 0.3f, 1f), new(0.5f, 0.5f, 0.55f, 1f), new(0.85f, 0.8f, 0.6f, 1f),
        new(0.3f, 0.55f, 1f, 1f), new(1f, 0.6f, 0.2f, 1f), new(1f, 0.25f, 0.25f, 1f),
    };
    /// <summary>
    /// Same order as the 1 to 5 keys listed in MaxShortcuts: Vertex, Edge, Border, Polygon,
    /// Element.
    /// </summary>
    static readonly SubObject[] PolyLevels = { SubObject.Vertex, SubObject.Edge, SubObject.Border, SubObject.Polygon, SubObject.Element };
    static readonly (SculptBrush Brush, string Name, string Tip)[] SculptBrushes =
    {
        (SculptBrush.Draw, "Draw", "Pushes the surface out along its normal."),
        (SculptBrush.Raise, "Raise", "Lifts the surface up."),
        (SculptBrush.Inflate, "Inflate", "Swells the surface in every direction."),
        (SculptBrush.Smooth, "Smooth", "Evens out bumps."),
        (SculptBrush.Relax, "Relax", "Spreads the vertices evenly without changing the shape."),
        (SculptBrush.Flatten, "Flatten", "Flattens to the average plane under the brush."),
        (SculptBrush.Pinch, "Pinch", "Pulls vertices towards the brush centre."),
        (SculptBrush.Grab, "Grab", "Drags the surface with the mouse."),
    };
    static readonly (Vector3 c, string n)[] Swatches =
    {
        (new(1f, 1f, 1f), "White"), (new(0f, 0f, 0f), "Black"), (new(0.5f, 0.5f, 0.5f), "Grey"),
        (new(0.8f, 0.1f, 0.1f), "Red"), (new(0.95f, 0.5f, 0.1f), "Orange"), (new(0.95f, 0.85f, 0.2f), "Yellow"),
        (new(0.2f, 0.7f, 0.2f), "Green"), (new(0.2f, 0.7f, 0.8f), "Cyan"), (new(0.15f, 0.3f, 0.85f), "Blue"),
        (new(0.5f, 0.2f, 0.7f), "Purple"), (new(0.45f, 0.3f, 0.15f), "Brown"),
    };
    static readonly (string Name, Vector4 Item2)[] TerrainSwatches =
    {
        ("Layer 1", new(0f, 0f, 0f, 1f)), ("Layer 2", new(0f, 0f, 1f, 1f)), ("Layer 3", new(0f, 1f, 0f, 1f)), ("Layer 4", new(0f, 1f, 1f, 1f)),
    };
    static readonly (PaintTool Tool, string Name, string Tip)[] ToolButtons =
    {
        (PaintTool.Brush, "Brush", "Paints with the brush colour or material."),
        (PaintTool.Eraser, "Eraser", "Takes paint away."),
        (PaintTool.Smudge, "Smudge", "Drags the paint along the stroke."),
        (PaintTool.Clone, "Clone", "Copies from a picked spot (Ctrl+click sets it)."),
        (PaintTool.Fill, "Fill", "Fills the face, element or whole object."),
        (PaintTool.Decal, "Decal", "Places an image like a sticker."),
        (PaintTool.VertexColour, "Vertex", "Paints vertex colours."),
    };
    static readonly Keys[] ChaosKeys = { Keys.G, Keys.R, Keys.S, Keys.E, Keys.I, Keys.Tab, Keys.Escape, Keys.Delete, Keys.D1, Keys.D2, Keys.D3, Keys.D4, Keys.H, Keys.A, Keys.F };
    /// <summary>
    /// These coincide with keys that MaxShortcuts lists under Ctrl: Z undo, Y redo, D select none,
    /// A select all.
    /// </summary>
    static readonly Keys[] ChaosCtrlKeys = { Keys.Z, Keys.Y, Keys.D, Keys.A, Keys.C, Keys.V };
    /// <summary>
    /// Enum.GetValues and Enum.GetNames both order by underlying value, so index i of PlanShapes
    /// and of PlanShapeNames name the same shape.
    /// </summary>
    static readonly WelreTo.Core.Modifiers.OpeningShape[] PlanShapes = Enum.GetValues<WelreTo.Core.Modifiers.OpeningShape>();
    static readonly string[] PlanShapeNames = Enum.GetNames<WelreTo.Core.Modifiers.OpeningShape>();
    /// <summary>
    /// The field called Tip holds each tab's label, and Col is a packed colour.
    /// </summary>
    static readonly (PropTab Tab, string Tip, uint Col)[] PropTabs =
    {
        (PropTab.Map, "Map", 0xFFFFBF8Cu), (PropTab.Tool, "Tool", 0xFF7FCCE5u),
        (PropTab.Scene, "Scene", 0xFFBFB2B2u), (PropTab.Object, "Object", 0xFF4C99FFu),
        (PropTab.Modifiers, "Modifiers", 0xFFFFB266u), (PropTab.Data, "Mesh data", 0xFF7FE566u),
        (PropTab.Material, "Material", 0xFF6666FFu), (PropTab.Light, "Light", 0xFF66E5FFu),
        (PropTab.Paint, "Paint", 0xFFE57FE5u), (PropTab.Gta, "GTA", 0xFF66D866u),
        (PropTab.Weapon, "Weapon", 0xFFCCCCCCu), (PropTab.Vehicle, "Vehicle", 0xFFFFCC99u),
        (PropTab.Ped, "Ped", 0xFF99BFFFu), (PropTab.Tripo, "Tripo", 0xFFFF7FB2u),
        (PropTab.Addons, "Add-ons", 0xFFE5E599u),
    };
    static readonly (string Cat, (string Name, string Tip)[] Items)[] GimsCreateCats =
    {
        ("Lights", new[] { ("Light", "A lamp the game lights the map with."), ("Spot light", "A cone of light.") }),
        ("Collision", new[] { ("Collision box", "A box the game collides with."), ("Collision mesh", "A mesh the game collides with.") }),
        ("MLO", new[] { ("Room", "A room of an interior."), ("Portal", "A doorway between two rooms.") }),
        ("Helpers", new[] { ("Empty", "A point to parent objects to."), ("Car spot", "A car generator.") }),
    };
    static readonly string[] ExamplePrompts =
    {
        "a small cosy flat with a kitchen and a bathroom",
        "an office floor with desks and a meeting room",
        "a garage workshop with a tool bench",
    };
    static readonly (string Name, Vector3 Eye, float Yaw, float Pitch)[] CompareSpots =
    {
        ("Legion Square", new(195f, -935f, 40f), 0.6f, -0.25f),
        ("Vespucci Beach", new(-1400f, -1500f, 20f), 2.2f, -0.15f),
        ("Vinewood sign (far)", new(700f, 1000f, 400f), 1.2f, -0.1f),
    };
    static readonly (string Name, Vector3 At)[] MapPlaces =
    {
        ("Legion Square", new(195f, -935f, 30f)), ("Airport", new(-1037f, -2737f, 14f)), ("Vinewood", new(700f, 1200f, 330f)),
        ("Sandy Shores", new(1850f, 3700f, 33f)), ("Paleto Bay", new(-300f, 6200f, 31f)), ("Mount Chiliad", new(500f, 5600f, 795f)),
    };
    /// <summary>
    /// Bit i is 1 &lt;&lt; i, so a flags value of 0x60 (0x20 + 0x40) shows both "During day" and
    /// "At night" ticked.
    /// </summary>
    static readonly (uint Bit, string Label)[] CarSpotFlags =
    {
        (1u << 0, "Forced"), (1u << 1, "Ignore density"), (1u << 2, "Police"), (1u << 3, "Fire truck"),
        (1u << 4, "Ambulance"), (1u << 5, "During day"), (1u << 6, "At night"), (1u << 7, "Align left"),
        (1u << 8, "Align right"), (1u << 9, "Single player"), (1u << 10, "Network player"), (1u << 11, "Low priority"),
    };
    /// <summary>
    /// Index-paired with CascSnap: level 0 covers a radius of 20 with a step of 0.5, level 3 a
    /// radius of 1200 with a step of 32, the step growing fourfold per level.
    /// </summary>
    static readonly float[] CascRadius = { 20f, 80f, 300f, 1200f };
    static readonly float[] CascSnap = { 0.5f, 2f, 8f, 32f };
    static readonly string[] ViewNames = Enum.GetNames<WelreTo.Core.Paint.PaintView>();
    /// <summary>
    /// Distinct drops enum members that share an underlying value, and ToString gives one name for
    /// that value, so this array can be shorter than Enum.GetNames and its indices need not match
    /// it.
    /// </summary>
    static readonly string[] FormatNames = Enum.GetValues<WelreTo.Core.Paint.PaintExportFormat>().Distinct().Select(f => f.ToString()).ToArray();
    static readonly string[] BlendNames = Enum.GetNames<WelreTo.Core.Paint.PaintBlend>();
    static readonly string[] PatternNames = Enum.GetNames<WelreTo.Core.Paint.FillPattern>();
    static readonly string[] ScopeNames = Enum.GetNames<WelreTo.Core.Paint.FillScope>();
    static readonly string[] FrameStyleNames = { "None", "Flat", "Moulded", "Classic" };
    static readonly string[] SkirtingStyleNames = { "None", "Flat", "Rounded", "Ogee" };
    static readonly int[] PaintSizes = { 512, 1024, 2048, 4096 };
    /// <summary>
    /// Eighteen directions: the six axes, the four diagonals in the XY plane and the eight cube
    /// corners; they are not normalised, so diagonals have length √2 and corners √3.
    /// </summary>
    static readonly Vector3[] CageDirs =
    {
        new(1, 0, 0), new(-1, 0, 0), new(0, 1, 0), new(0, -1, 0), new(0, 0, 1), new(0, 0, -1),
        new(1, 1, 0), new(1, -1, 0), new(-1, 1, 0), new(-1, -1, 0),
        new(1, 1, 1), new(1, -1, 1), new(-1, 1, 1), new(-1, -1, 1), new(1, 1, -1), new(1, -1, -1), new(-1, 1, -1), new(-1, -1, -1),
    };
    static readonly (uint Bit, string Label)[] RoomFlagNames =
    {
        (1u << 0, "Freeze vehicles"), (1u << 1, "Freeze peds"), (1u << 2, "No direction light"), (1u << 3, "No exterior lights"),
        (1u << 4, "Force freeze"), (1u << 5, "Reduce cars"), (1u << 6, "Reduce peds"), (1u << 7, "Force direction light on"),
        (1u << 8, "Don't render exterior"), (1u << 9, "Mirror potentially visible"),
    };
    /// <summary>
    /// Fourteen flags, bits 0 to 13; "Use light bleed" is 1 &lt;&lt; 13 = 0x2000.
    /// </summary>
    static readonly (uint Bit, string Label)[] PortalFlagNames =
    {
        (1u << 0, "One way"), (1u << 1, "Link"), (1u << 2, "Mirror"), (1u << 3, "Ignore modifier"),
        (1u << 4, "Mirror using expensive shaders"), (1u << 5, "Low LOD only"), (1u << 6, "Allow closing"),
        (1u << 7, "Mirror can see directional"), (1u << 8, "Mirror using portal traversal"), (1u << 9, "Mirror floor"),
        (1u << 10, "Mirror can see exterior view"), (1u << 11, "Water surface"), (1u << 12, "Water surface extend to horizon"),
        (1u << 13, "Use light bleed"),
    };

    IaBuilding? iaBld;
    SculptSession? sculptSession;
    WelreTo.Core.Gta.Water.WaterMap? waterMap;
    Task<WelreTo.Core.Gta.Water.WaterMap>? waterTask;
    /// <summary>
    /// Two different WaterMap types from two namespaces, written out in full to tell them apart;
    /// waterMap and waterTask use the other one.
    /// </summary>
    WelreTo.Core.Gta.WaterLook.WaterMap? gameWaterData;
    /// <summary>
    /// gameWater, lampsR and charViewer are disposed and set to null in Dispose, so any later use
    /// must allow for null.
    /// </summary>
    WelreTo.Rendering.GameWaterRenderer? gameWater;
    WelreTo.Rendering.LampLightRenderer? lampsR;
    WelreTo.Rendering.LineBatch lines;
    Landenor.MapEngine.CharacterViewer? charViewer;
    WelreTo.Rendering.SplatRenderer? splats;
    bool splatsFailed;
    Task<List<string>>? mxTask;
    Task<List<string>>? exportSelTask;
    /// <summary>Objects the last frame wanted drawn, counted per LOD level (0-5).</summary>
    readonly int[] frameWantedByLevel = new int[6];
    /// <summary>The scene's units a modular build looks through for combo sets.</summary>
    IEnumerable<SceneObject> modUnits => Scene.Objects;
    static readonly Vector4 ColDrawable = new(0.55f, 0.8f, 1f, 1f), ColFragment = new(1f, 0.7f, 0.35f, 1f);
    /// <summary>
    /// Some generators appear twice with invert flipped, e.g. Edges gives "Edges" and, inverted,
    /// "Not on edges"; a combo index selects the whole tuple.
    /// </summary>
    static readonly (WelreTo.Core.Paint.MaskGen gen, bool invert, string name)[] WhereChoices =
    {
        (WelreTo.Core.Paint.MaskGen.None, false, "Everywhere"),
        (WelreTo.Core.Paint.MaskGen.Painted, false, "Painted mask"),
        (WelreTo.Core.Paint.MaskGen.Edges, false, "Edges"),
        (WelreTo.Core.Paint.MaskGen.Edges, true, "Not on edges"),
        (WelreTo.Core.Paint.MaskGen.AmbientOcclusion, false, "Crevices (AO)"),
        (WelreTo.Core.Paint.MaskGen.AmbientOcclusion, true, "Open surfaces"),
        (WelreTo.Core.Paint.MaskGen.Cavity, false, "Cavities"),
        (WelreTo.Core.Paint.MaskGen.Top, false, "Tops"),
        (WelreTo.Core.Paint.MaskGen.Top, true, "Undersides"),
        (WelreTo.Core.Paint.MaskGen.GradientZ, false, "Low to high"),
        (WelreTo.Core.Paint.MaskGen.Streaks, false, "Streaks"),
        (WelreTo.Core.Paint.MaskGen.Noise, false, "Noise"),
    };
    /// <summary>
    /// Key and action pairs shown as help text, both columns separated by slashes in matching
    /// order.
    /// </summary>
    static readonly (string keys, string does)[] MaxShortcuts =
    {
        ("Alt+MMB / MMB / wheel", "Orbit / Pan / Zoom"), ("T / F / L / P / U", "Top, Front, Left, Perspective, User view"),
        ("Z / Ctrl+Alt+Z", "Zoom extents selected / all"), ("Alt+W", "Maximize the view"),
        ("Q / W / E / R", "Select / Move / Rotate / Scale"), ("F3 / F4", "Wireframe / Edged faces"),
        ("1 2 3 4 5 / 6", "Vertex, Edge, Border, Polygon, Element / Top level"), ("Ctrl+A / Ctrl+D / Ctrl+I", "Select all / none / invert"),
        ("Shift+drag", "Clone"), ("S / A", "Snaps / Angle snap"), ("Shift+E / Ctrl+Shift+E / Ctrl+Backspace", "Extrude / Connect / Remove"),
        ("Ctrl+Z / Ctrl+Y / Ctrl+S", "Undo / Redo / Save"), ("8 / M", "Environment / Material editor"),
    };
    /// <summary>The game's timecycle modifiers a room can use ("" for none).</summary>
    static readonly string[] Timecycles =
    {
        "", "int_generic", "int_lowlight", "int_hospital", "int_office", "int_garage", "int_warehouse",
        "int_club", "int_tunnel", "int_apartment", "int_motel", "int_shop", "int_bank", "int_police",
    };

    /// <summary>Where a brush (sculpt or paint) meets the surface under the mouse: the point, the
    /// normal, the radius and whether it hits; set from a (point, normal, radius, hit) tuple.</summary>
    private struct BrushHover
    {
        public Vector3 P, N;
        public float R;
        public bool Hit;
        /// <summary>
        /// hit, Visible and Item4 all read the same Hit field, and Visible and Item4 also write it,
        /// so setting any of them changes all of them.
        /// </summary>
        public readonly bool hit => Hit;
        public bool Visible { readonly get => Hit; set => Hit = value; }
        public bool Item4 { readonly get => Hit; set => Hit = value; }
        public readonly Vector3 Item1 => P;
        /// <summary>
        /// Lets callers write var (p, n, r, hit) = hover, in the same order as the tuple the
        /// conversion below takes.
        /// </summary>
        public readonly void Deconstruct(out Vector3 p, out Vector3 n, out float r, out bool hit) { p = P; n = N; r = R; hit = Hit; }
        /// <summary>
        /// A (point, normal, radius, hit) tuple assigned to a BrushHover copies its four parts
        /// field by field.
        /// </summary>
        public static implicit operator BrushHover((Vector3 P, Vector3 N, float R, bool Hit) t) => new() { P = t.P, N = t.N, R = t.R, Hit = t.Hit };
    }

    /// <summary>A game car generator near the camera, as the map engine lists it: the hash of
    /// its map (Doc, Club), its index there, its place, heading and footprint (Head across,
    /// Tail along).</summary>
    private readonly struct CarSpot
    {
        public uint Doc { get; init; }
        /// <summary>
        /// Club and Gen are aliases that both return Doc, the map hash; Pos and Heading likewise
        /// mirror Position and Angle.
        /// </summary>
        public uint Club => Doc;
        public uint Gen => Doc;
        public int Index { get; init; }
        public Vector3 Position { get; init; }
        public Vector3 Pos => Position;
        public float Angle { get; init; }
        public float Heading => Angle;
        public float Length { get; init; }
        public float Width { get; init; }
        /// <summary>
        /// Head is the Width and Tail the Length, so code reading either pair gets the same
        /// footprint.
        /// </summary>
        public float Head => Width;
        public float Tail => Length;
        public uint CarModel { get; init; }
    }

    /// <summary>The car spots around the camera; set straight from the map engine's list.</summary>
    private sealed class CarSpotList : List<CarSpot>
    {
        /// <summary>
        /// Builds a new list, one CarSpot per tuple in order, with MapHash stored as Doc; an empty
        /// input gives an empty list.
        /// </summary>
        public static implicit operator CarSpotList(List<(uint MapHash, int Index, Vector3 Position, float Angle, float Length, float Width, uint CarModel)> l)
        {
            var r = new CarSpotList();
            foreach (var g in l) r.Add(new CarSpot { Doc = g.MapHash, Index = g.Index, Position = g.Position, Angle = g.Angle, Length = g.Length, Width = g.Width, CarModel = g.CarModel });
            return r;
        }
    }
}
