/*
 * Holds the editor's session state as fields of one partial class, and its constructor wires that
 * state to the GPU device, the ImGui backend and the window. C# runs every field initializer
 * before the constructor body, so Settings has already been loaded by AppSettings.Load, and the
 * viewports and collections already exist, when the constructor reads them. Many fields are
 * scratch lists reused each frame, caches keyed by object id that store a version number beside
 * their data, or pairs of forward and reverse dictionaries that must change together. The
 * constructor builds the renderers, settles the keymap, mode and theme, frames the cameras, starts
 * the local API and installs the exporter's map-patch callback.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using WelreTo.Core.Gta.Check;
using WelreTo.Core.Gta.Export;
using WelreTo.Core.Gta.Game;
using WelreTo.Core.Gta.Library;
using WelreTo.Core.Gta.Look;
using WelreTo.Core.Gta.Map;
using WelreTo.Core.Mesh;
using WelreTo.Core.Paint;
using WelreTo.Core.Scenes;
using WelreTo.Core.Splats;
using WelreTo.Core.Tools;
using WelreTo.Core.Tools.Interior;
using WelreTo.Core.Tools.Modular;
using WelreTo.Core.Tripo;
using WelreTo.Rendering;
using WelreTo.UI;
using SharpDX.Direct3D11;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, WelreTo.Core.Addons.IAddonHost
{
    /// <summary>The local control API.</summary>
    public readonly ApiServer Api = new();

    /// <summary>Queued screenshots, (target, azimuth, elevation, distance, outputFolder).</summary>
    private readonly Queue<(Vector3 target, float dist, float yaw, float pitch, string path)> shotQueue = new();

    private string assetSearch = "";
    private float assetCell = 112f;
    private List<AssetItem> assetItems = new();
    /// <summary>
    /// Keyed by string, so each key holds one (item, frame) request. Writing through the indexer
    /// for a key already present replaces the older request and its frame number.
    /// </summary>
    private readonly Dictionary<string, (AssetItem a, int frame)> thumbWant = new();
    private readonly HashSet<string> thumbDone = new();
    /// <summary>
    /// Each job keeps its Task&lt;Scene&gt; together with the item and frame it was started for.
    /// Being a list, it keeps start order and can hold more than one job for the same item.
    /// </summary>
    private readonly List<(Task<Scene> task, AssetItem item, int frame)> thumbJobs = new();
    private double lastAutosave = -1;
    private string charSearch = "";
    private string animSearch = "";
    /// <summary>
    /// Keyed by nint, a pointer-sized integer, so each handle value maps to at most one Direct3D 11
    /// shader resource view.
    /// </summary>
    private readonly Dictionary<nint, ShaderResourceView> charSrvs = new();
    private List<CheckIssue> checkIssues = new();
    /// <summary>
    /// Pairs an original object id with the id of its duplicate. Being a list rather than a
    /// dictionary, it keeps the order the pairs were added and allows one original to appear more
    /// than once.
    /// </summary>
    private readonly List<(int orig, int dupe)> lastCloneMap = new();
    /// <summary>
    /// Each step stores the selection before and after, with the object id, mesh version and
    /// sub-object level it was taken on, so a step can be matched against the mesh state it belongs
    /// to.
    /// </summary>
    private readonly List<(int objId, int version, SubObject level, PolySelection before, PolySelection after)> growSteps = new();
    public readonly InputState Input = new();

    /// <summary>The loaded document.</summary>
    public Scene Scene = new();
    /// <summary>Selected object ids.</summary>
    public readonly HashSet<int> Selected = new();

    /// <summary>Per-object sub-object selection: the selected vertices, edges and faces.</summary>
    private readonly Dictionary<int, PolySelection> subSel = new();

    /// <summary>Grid snap step, metres.</summary>
    public float GridStep = 0.1f;

    /// <summary>Angle snap, degrees.</summary>
    public float AngleSnap = 5f;

    /// <summary>The four viewports.</summary>
    public readonly Viewport[] Viewports =
    {
        new Viewport(ViewKind.Top),
        new Viewport(ViewKind.Front),
        new Viewport(ViewKind.Left),
        new Viewport(ViewKind.Perspective),
    };

    /// <summary>The active viewport index.</summary>
    public int ActiveViewport = 3;

    /// <summary>One viewport fills the window when true; the 2x2 layout otherwise.</summary>
    public bool Maximized = true;

    /// <summary>Time of day hour.</summary>
    public float Hour = 13f;

    /// <summary>Interior light level.</summary>
    public float InteriorLevel = 0.45f;

    /// <summary>Exposure multiplier.</summary>
    public float Exposure = 1f;

    /// <summary>Ambient boost, so unlit corners stay readable.</summary>
    public float AmbientBoost = 0.12f;

    /// <summary>Backface culling.</summary>
    public bool BackfaceCull = true;

    /// <summary>Grid overlay.</summary>
    public bool ShowGrid = true;

    /// <summary>Statistics overlay.</summary>
    public bool ShowStats = true;

    /// <summary>The status line, shown in the status bar.</summary>
    private string status = "Welcome to Landenor. Create > Standard Primitives or GTA, then click-drag in a viewport.";

    private readonly Gizmo gizmo = new();
    /// <summary>Per-object cache of non-triangle-diagonal edges.</summary>
    private readonly Dictionary<int, (int ver, EdgeKey[] edges)> edgeCache = new();
    /// <summary>Cached wireframe line segments.</summary>
    private readonly WireCache wires = new();
    /// <summary>
    /// Starting sizes of the toolbar, explorer, right panel and status bar. They are plain fields,
    /// not readonly, so they can change after construction.
    /// </summary>
    private float toolbarH = 38f;
    private float explorerW = 270f;
    private float panelW = 300f;
    private float statusH = 46f;

    /// <summary>The active id, mirrored for the API status block.</summary>
    public int ActiveId = -1;
    private int collectCount = -1;

    /// <summary>
    /// A Stopwatch adds up elapsed time across Start and Stop calls unless it is reset or
    /// restarted, so each reading covers only one operation when it is restarted between
    /// operations.
    /// </summary>
    private readonly Stopwatch profSw = new();
    /// <summary>The last frame's per-operation timings.</summary>
    public readonly Dictionary<string, double> FrameProfile = new();
    private readonly Stopwatch vpSw = new();
    private readonly Dictionary<string, double> profCur = new();
    private List<string> worstFrame = new();
    /// <summary>
    /// Same shape as edgeCache: an object id maps to a version number and an edge array. Storing
    /// the version beside the edges lets a stale array be told apart from one built for the current
    /// mesh.
    /// </summary>
    private readonly Dictionary<int, (int ver, EdgeKey[] edges)> evalEdgeCache = new();
    /// <summary>Collected selection-outline items, reused each frame.</summary>
    private readonly List<OutlineRenderer.Item> outlineItems = new();
    /// <summary>Selection-outline width in pixels.</summary>
    public float SelectionOutlinePx = 2f;

    private readonly Dictionary<int, SilEdges> silCache = new();
    /// <summary>Scratch object list, reused per frame.</summary>
    private readonly List<SceneObject> drawList = new();
    /// <summary>Scratch bracket-box set, reused per frame.</summary>
    private readonly List<(Matrix4x4 World, Vector3 Min, Vector3 Max)> bracketBoxes = new();
    private double statsTime = -1;
    private int statsCount = -1;

    /// <summary>Create-panel parameters.</summary>
    public readonly CreateParams Params = new();
    private bool adjustOpen = true;
    private readonly List<Vector3> wallPts = new();
    private readonly List<(string, ScriptRun)> csLog = new();
    private string keyFilter = "";
    private bool exportSelectedOnly = true;
    private string exportSelProgress = "";
    private int copiedMaterial = -1;
    private readonly HashSet<int> ffdSel = new();
    private int ffdHover = -1, ffdAxis = -1;
    private readonly List<string> importReport = new();
    private readonly List<PendingImport> pendingImports = new();

    // ---------- weapon / vehicle / ped proxies ----------
    private int weaponDonor = 7;
    private string weaponName = "solrotix_rifle";
    private bool weaponMatchSize = true;
    private string vehicleDonorName = "sultan2";
    private string vehicleName = "solrotix_car";
    private string vehicleLabel = "Solrotix car";
    private bool vehicleFrontPositive = true;
    private bool vehicleDonorWheels = true;
    private int pedDonor = 3;
    private string pedName = "solrotix_ped";
    private string gameStatus = "";
    private string gameSearch = "";
    private bool gYdr = true;
    private bool gYft = true;
    private bool gYdd = true;
    private List<GameAsset> gameResults = new();
    private bool gameSetOrigin = true;
    private int gameCat = -1;   // -1 = Favourites
    private float previewYaw = 0.7f, previewPitch = 0.35f, previewDist = 3f;
    private bool previewSpin = true;

    // ---------- the start page ----------
    private readonly Stack<HubPage> hubBack = new();
    private bool gCloneSelect = true;
    private string hubComing = "";
    /// <summary>Live progress text, written on the export thread and read on the UI thread.</summary>
    private volatile string exportProgress = "";
    /// <summary>
    /// Starts at -10.0, well below zero, as do several other timestamps here such as hubIssuesTime,
    /// carSpotLayerTime and navTime.
    /// </summary>
    private double hubLayoutTime = -10.0;

    /// <summary>Whether room volumes show in the viewport.</summary>
    private bool showRoomsInViewport = true;
    private List<CheckIssue> hubIssues = new();
    private double hubIssuesTime = -10.0;
    /// <summary>
    /// Starts at -1, paired with hubIssuesTime above as the version and time the cached hubIssues
    /// list belongs to.
    /// </summary>
    private int hubIssuesVersion = -1;
    private string hubFilter = "";

    private readonly HiCache hiCache = new();

    /// <summary>
    /// A snapshot of location, rotation and scale per object id. Keyed by id, so an object holds at
    /// most one stored transform at a time.
    /// </summary>
    private readonly Dictionary<int, (Vector3 Location, Quaternion Rotation, Vector3 Scale)> xfObjects = new();
    /// <summary>
    /// One position per int key; storing a second position under the same key through the indexer
    /// replaces the first.
    /// </summary>
    private readonly Dictionary<int, Vector3> xfVerts = new();
    private HashSet<int> ptsCache = new();
    /// <summary>
    /// MouseButtons is a flags enum, so a value stored here can name more than one button at once.
    /// It starts as the left button.
    /// </summary>
    private MouseButtons xfButton = MouseButtons.Left;
    private int shiftCloneCount = 1;

    // ---------- the interior studio ----------
    private string iaPrompt = "luxury apartment, dark green walls, marble floors, living room with a pool table, three bedrooms, walk-in closet, warm gold lighting";
    private int iaSeed = 1;
    private bool iaSkirtingOn = true, iaFramesOn = true;
    /// <summary>
    /// Both trim colours start from InteriorTrim.DefaultColour. Vector3 is a struct, so each field
    /// holds its own copy, and changing one leaves the other as it was.
    /// </summary>
    private Vector3 iaSkirtingColour = InteriorTrim.DefaultColour;
    private Vector3 iaFrameColour = InteriorTrim.DefaultColour;
    private InteriorCondition iaCond = InteriorCondition.Clean;
    private bool iaProps = true, iaDoors = true, iaLights = true;
    private string iaStatus = "";
    /// <summary>
    /// Values are nullable, so a key mapped to null is a separate state from a key that is absent.
    /// TryGetValue tells the two apart, while a plain indexer read of a missing key throws.
    /// </summary>
    private readonly Dictionary<string, Vector3?> iaMeanColour = new();
    /// <summary>
    /// Uses the default string comparer, which is ordinal and case-sensitive, unlike the
    /// OrdinalIgnoreCase dictionaries further down.
    /// </summary>
    private readonly Dictionary<string, string> iaRoomMaterials = new();

    /// <summary>The last report in full.</summary>
    public string InteriorAiReport { get; private set; } = "";
    private bool iaUseFloors = true;
    /// <summary>
    /// The setter is private, but the List the getter returns can still be changed by any caller
    /// holding it.
    /// </summary>
    public List<string> InteriorAiDoorProblems { get; private set; } = new();
    private string iaBldSearch = "";
    private List<GameAsset> iaBldHits = new();
    private bool iaCutOccluders = true;
    private bool iaOpenEntrance = true;
    private int iaHover = -1;

    /// <summary>Persisted tool settings.</summary>
    public AppSettings Settings = AppSettings.Load();

    // ---------- outliner and panel ----------
    /// <summary>Whether the left explorer panel is shown.</summary>
    public bool ShowExplorer = true;
    /// <summary>Whether the right panel is shown.</summary>
    public bool ShowPanel = true;
    /// <summary>The sub-object level last entered explicitly.</summary>
    private SubObject lastEditLevel = SubObject.Vertex;
    private string selectByNameFilter = "";

    private string libSearch = "", libCategory = "All";
    private float decalSize = 1f;
    private List<LibMaterial> libResults = new();

    // ---------- lighting ----------
    public float SunStrength = 1f, SkyStrength = 1f, ShadowStrength = 0.85f;
    private Matrix4x4 shadowVP = Matrix4x4.Identity;
    private readonly List<ViewLight> viewLights = new();
    /// <summary>
    /// Three slots, the same length as cascVP and cascTexel below, so a loop over one array can
    /// index the other two.
    /// </summary>
    private readonly int[] cascHash = new int[3];
    private readonly Matrix4x4[] cascVP = new Matrix4x4[3];
    private readonly float[] cascTexel = new float[3];
    private int cascCount = -1;
    /// <summary>
    /// Starts as NaN. NaN compares unequal to every float, itself included, so any equality test
    /// against a real hour fails until a number has been stored here.
    /// </summary>
    private float mapLightHour = float.NaN;
    /// <summary>
    /// Three doubles, all starting at zero by default, matching the three-entry length of the
    /// cascade arrays above.
    /// </summary>
    private readonly double[] nrRetryAt = new double[3];

    internal readonly List<string> SlowLog = new();
    private readonly List<Vector3> linePts = new();
    /// <summary>
    /// Maps an object id to its map document and car generator. genObj below maps the generator
    /// back to the id, so an entry added to or removed from one without the other leaves a lookup
    /// that no longer matches.
    /// </summary>
    private readonly Dictionary<int, (MapDocument Doc, MapCarGen Gen)> genOf = new();
    private readonly Dictionary<MapCarGen, int> genObj = new();
    public bool ShowCarSpots = true;
    private CarSpotList carSpotLayer = new();
    private double carSpotLayerTime = -10;
    private int engineHiddenCount = -1;
    public bool MapShowInteriors = true;
    /// <summary>Interior-contents streaming radius in metres.</summary>
    public float MapInteriorRadius = 90f;
    private readonly HashSet<uint> interiorFailed = new();
    /// <summary>
    /// Uses the default comparer, so interior keys differing only in letter case are separate
    /// entries, unlike mapDocs.
    /// </summary>
    private readonly Dictionary<string, OpenInterior> interiors = new();
    private readonly Dictionary<int, (OpenInterior Int, MloEntity Ent)> intEntOf = new();
    private readonly HashSet<string> interiorChanged = new();
    private string worldEntsStatus = "";
    /// <summary>
    /// Both selection lists are plain fields, not readonly, so either list reference can be
    /// replaced by assignment as well as cleared.
    /// </summary>
    private List<int> worldSel = new();
    private List<int> worldSelNext = new();
    /// <summary>
    /// Every component is NaN, so comparing any real camera position with it for equality gives
    /// false until a real position is stored.
    /// </summary>
    private Vector3 worldSelCam = new(float.NaN);
    private int worldSelMaps = -1;
    private float worldSelMult = -1;
    private readonly Dictionary<uint, SceneObject> worldTpl = new();
    /// <summary>
    /// Starts at -2,000,000, a million below where backdropNextId starts, so the two counters begin
    /// in separate negative ranges.
    /// </summary>
    private int worldTplNext = -2_000_000;
    private readonly HashSet<int> worldSelSet = new();
    private HashSet<int> worldOpenMaps = new();
    private double worldIdleSince = -1;
    private long videoMemory = -1;
    internal float WorldPixCull = 1.5f;
    private readonly HashSet<int> worldBlocked = new();
    private readonly HashSet<int> worldFallbackDrawn = new();
    private readonly Dictionary<uint, (SceneObject Any, List<Matrix4x4> Worlds)> shadowGroups = new();
    /// <summary>
    /// Each entry carries an explicit Count beside its Worlds array, so the stored Count, not the
    /// array length, gives how many matrices the entry holds.
    /// </summary>
    private List<(SceneObject Casts, Matrix4x4[] Worlds, int Count)> shadowList = new();
    private readonly Dictionary<uint, float> worldWanted = new();
    private MapLighting mapLight = MapLighting.Neutral;
    /// <summary>How bright map lamp bulbs glow.</summary>
    internal float LampGain = 1f;
    private string worldStatus = "";
    /// <summary>
    /// OrdinalIgnoreCase makes map names that differ only in letter case share one entry, and
    /// mapPinned and mapChanged compare names the same way.
    /// </summary>
    private readonly Dictionary<string, MapDocument> mapDocs = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> mapPinned = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Forward half of a pair: an object id maps to its map document and entity, and objOf maps the
    /// entity back to the id. The two must be updated together.
    /// </summary>
    private readonly Dictionary<int, (MapDocument Doc, MapEntity Ent)> entOf = new();
    private readonly Dictionary<MapEntity, int> objOf = new();
    private readonly HashSet<int> mapDeleted = new();
    private readonly HashSet<int> mapCulled = new();
    public bool MapStream = true;
    public float MapHdZoom = 600f;
    /// <summary>
    /// A Queue hands entries back in the order they were enqueued.
    /// </summary>
    private readonly Queue<YmapInfo> mapStreamQueue = new();
    /// <summary>Radius (m) around the camera within which maps stream.</summary>
    public float MapStreamRadius = 160f;
    private readonly HashSet<string> mapChanged = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<uint, ArchSlot> archSlots = new();
    private readonly List<ArchSlot> archQueue = new();
    private readonly List<ArchSlot> archInFlight = new();
    private double slotCountTime = -10;
    private readonly Dictionary<string, ArchSlot> mapSlotOf = new();
    private int placeGhost = -1;
    /// <summary>Align new placements to the ground normal.</summary>
    public bool PlaceAlign = true;
    private string mapSearch = "";
    private string placeSearch = "";
    private List<string> placeResults = new();
    private string mapYmapSearch = "";
    private readonly List<SceneObject> mapLive = new();
    private int mapLiveCount = -1, mapLiveSel = -1;
    /// <summary>
    /// Forward half of a pair with placeholderOf, which maps each placeholder mesh back to its
    /// slot. Removing from one without the other leaves a stale reverse lookup.
    /// </summary>
    private readonly Dictionary<ArchSlot, PolyMesh> placeholders = new();
    private readonly Dictionary<PolyMesh, ArchSlot> placeholderOf = new();
    private readonly Dictionary<string, int> mapMatKey = new();
    private readonly Dictionary<string, int> mapMatScan = new();
    private double archTakeTime = -10;
    private readonly HashSet<string> mapTexFolders = new(StringComparer.OrdinalIgnoreCase);
    private List<(Vector3[] Poly, int Y)> navLayer = new();
    /// <summary>
    /// Starts with every component at float.MaxValue, so the distance from it to any real position
    /// is huge, and squaring that distance overflows to infinity.
    /// </summary>
    private Vector3 navAt = new(float.MaxValue);
    private double navTime = -10;
    /// <summary>
    /// Object id to map document, occluder box and occluder model. occObj maps back from an object
    /// key to the id, and occVersion keeps a version number per id.
    /// </summary>
    private readonly Dictionary<int, (MapDocument Doc, MapOccluderBox Box, MapOccludeModel Model)> occOf = new();
    private readonly Dictionary<object, int> occObj = new();
    private readonly Dictionary<int, int> occVersion = new();
    // Pick scratch, reused per click so mouse motion does not churn the heap.
    private readonly List<SceneObject> pickIds = new();
    private readonly List<int> pickEnts = new();
    private int lastPickEnt = -1;
    /// <summary>
    /// Starts with room for 64 matrices. An array does not grow, so holding more than 64 needs a
    /// larger array assigned in its place, which the field allows since it is not readonly.
    /// </summary>
    private Matrix4x4[] pickWorlds = new Matrix4x4[64];
    public string LastGpuPickInfo = "";
    private readonly Dictionary<string, InstGroup> instGroups = new();
    private readonly List<SceneObject> mapSingles = new();
    private int gatherFrame = -10;
    private readonly List<(Vector3 N, Vector3 P)> hiddenClip = new();
    private readonly List<SceneObject> backdrop = new();
    private readonly HashSet<int> backdropHidden = new();
    private readonly Queue<YmapInfo> mapLoadQueue = new();
    /// <summary>
    /// A ConcurrentQueue lets one thread enqueue documents while another dequeues them without an
    /// explicit lock.
    /// </summary>
    private readonly ConcurrentQueue<MapDocument> backdropIn = new();
    /// <summary>
    /// Six level flags, all on except index 1. The array reference is readonly but its elements can
    /// still be switched.
    /// </summary>
    public readonly bool[] MapLevelOn = { true, false, true, true, true, true };
    private int backdropLevel = -1;
    /// <summary>
    /// Starts at -1,000,000, in a separate negative range from worldTplNext's start at -2,000,000.
    /// </summary>
    private int backdropNextId = -1_000_000;

    // ---------- far world ----------
    public bool ShowFarWorld = true;
    /// <summary>
    /// Six counters, the same length as MapLevelOn, so each level flag has a count slot at the same
    /// index.
    /// </summary>
    private readonly int[] farLevelCount = new int[6];
    private double farCountTime = -10;
    private readonly Dictionary<int, FarInfo> farInfo = new();
    /// <summary>
    /// A value-tuple key compares both the hash and the index, so the same hash with different
    /// indexes gives separate entries.
    /// </summary>
    private readonly Dictionary<(uint Hash, int Index), int> farByIndex = new();
    /// <summary>Links as (container map, parent hash, child index) triples.</summary>
    private readonly List<(int Map, uint Hash, int Index)> farLinks = new();
    /// <summary>
    /// Starts true, with backdropHiddenTime at -10.
    /// </summary>
    private bool backdropHiddenDirty = true;
    private double backdropHiddenTime = -10;
    private float backdropHdRange2 = 22_500;
    /// <summary>
    /// Case-insensitive like mapDocs, holding one time value per document name.
    /// </summary>
    private readonly Dictionary<string, double> docSeenAt = new(StringComparer.OrdinalIgnoreCase);

    // ---------- modifier modal + mesh analysis ----------
    private int chamferSegments = 1;
    private int connectSegments = 1;
    private readonly ModalState modal = new();
    private int twSrc = -1, twHover = -1;
    private int loopCuts = 1;
    private string loopPreviewKey = "";
    // ---------- modifier stack ----------
    private readonly Dictionary<int, int> activeModifier = new();
    /// <summary>
    /// Two separate sets declared in one statement; each is its own HashSet instance.
    /// </summary>
    private readonly HashSet<int> mxChecked = new(), mxExpanded = new();
    private string mxFilter = "";
    private bool mxCollisions = true;
    /// <summary>
    /// Volatile, like exportProgress, so a write on one thread is seen by reads on other threads
    /// without caching.
    /// </summary>
    private volatile string mxProgress = "";
    private string modInteriorFind = "";
    private string modSearch = "";
    private string modSource = "";
    private float modCell = 96;
    private List<LibraryProp> modItems = new();
    private readonly Dictionary<uint, AssetItem> modThumb = new();
    private float modGrid = 0.5f;
    private bool modSnapGrid = true, modSnapFloor = true, modSnapWall = true, modShowFlags = true;
    private string modStatus = "";
    private string modSetNew = "";
    /// <summary>
    /// Nullable values give three states per key, true, false or null, and all three differ from a
    /// key that is absent.
    /// </summary>
    private readonly Dictionary<uint, bool?> modOwnCol = new();
    private string modTplName = "kitchen";
    private List<string> modTplNotes = new();
    private int modCopyRoom = -1;
    /// <summary>
    /// Uses the default case-sensitive comparer, while modHiddenSets on the next line ignores case.
    /// </summary>
    private HashSet<string> modLoadNames = new();
    private readonly HashSet<string> modHiddenSets = new(StringComparer.OrdinalIgnoreCase);
    private int nodeLayerId = -1;
    private int nodeSel = -1;
    private List<string> openDirs = new();
    private List<string> openFiles = new();
    private int opEditIndex = -1;
    private int opHandle = -1, opHover = -1;
    private string folderRenameBuf = "";
    private int dragObjId = -1;
    private readonly List<int> outlinerOrder = new();
    private int outlinerAnchor = -1;
    private readonly Dictionary<int, List<SceneObject>> kidsOf = new();
    /// <summary>
    /// Starts at long.MinValue, the lowest long value.
    /// </summary>
    private long outlinerSig = long.MinValue;
    private double outlinerSigTime = -10;
    private int eyeDrag = -1;
    private readonly HashSet<int> eyeDragDone = new();
    private readonly List<ORow> orows = new();
    /// <summary>
    /// Default comparer, so folder names that differ only in case count as different folders here.
    /// </summary>
    private readonly HashSet<string> closedFolders = new();
    private readonly HashSet<string> outUserOpened = new();
    private readonly HashSet<int> closedObjs = new();
    private readonly Dictionary<string, int> instCount = new();
    private readonly List<(int Object, float Top, float Bottom)> outBandRows = new();
    private int outRevealSeen = -1;
    private int outRevealId = -1;
    /// <summary>
    /// Starts at -100, further below zero than the -10 starts used for the time fields.
    /// </summary>
    private int outClickFrame = -100;
    private float outRowH = 21f;

    // ---------- Paint dock ----------
    private readonly PaintBrush brush = new();
    private FillScope fillScope = FillScope.Element;
    /// <summary>
    /// Four components: 0, 1, 0 and 1.
    /// </summary>
    private Vector4 vertexColour = new(0, 1, 0, 1);
    private int paintRes = 1024;
    /// <summary>
    /// Each undo entry keeps the object, its texture set before the stroke, the slot index and a
    /// snapshot of the layer.
    /// </summary>
    private readonly List<(SceneObject Object, TextureSet Before, int Slot, PaintLayer Snap)> paintUndo = new();
    /// <summary>
    /// A ConditionalWeakTable does not keep its PaintLayer keys alive; an entry goes away once its
    /// layer is collected. StrongBox&lt;long&gt; gives each layer a shared long that can be updated
    /// in place without replacing the entry.
    /// </summary>
    private readonly ConditionalWeakTable<PaintLayer, StrongBox<long>> paintUndoStamp = new();
    private readonly Dictionary<int, int> paintMeshVersion = new();
    private int aoRays = 48;
    /// <summary>
    /// One Random instance for this class. System.Random is not built for use from several threads
    /// at once.
    /// </summary>
    private readonly Random paintRnd = new();
    private readonly BakeSettings bakeSettings = new();
    private int bakeHighId = -1;
    private bool bakeColourLayer = true;
    private bool bakeHideHigh = true;
    private string alphaSearch = "";
    private string reliefSearch = "";
    private string smartSaveName = "";
    private string layerRenameBuf = "";
    private int terrainPaintLayer = -1;
    private int terrainLayerObj = -1;
    // ---------- the materials shelf ----------
    private string shelfSearch = "", shelfCategory = "All", shelfShader = "";
    private List<LibMaterial> shelfItems = new();
    private int shelfShadersTab = -1;
    /// <summary>
    /// Starts with object -1 and sub -1, and a fresh empty HashSet that belongs to this tuple.
    /// </summary>
    private (int Object, SurfaceScope Scope, int Sub, HashSet<int> Orig) shelfPreview = (-1, SurfaceScope.Element, -1, new());
    // ---------- drag-apply + materials list ----------
    private int matDragId = -1;
    private bool matSelOnly = true;
    private int matListShown = -1;
    private readonly List<string> perfLines = new();
    private string photoStatus = "";
    private string photoDevice = "";
    private string photoRemaining = "";
    private readonly Stopwatch photoClock = new();
    private readonly List<string> photoLog = new();
    /// <summary>
    /// Finished shapes and their pending tasks sit in parallel dictionaries: a uint key for
    /// playShapes and playShapeTasks, a PolyMesh key for playSceneShapes and playSceneTasks.
    /// </summary>
    private readonly Dictionary<uint, PlayShape> playShapes = new();
    private readonly Dictionary<PolyMesh, PlayShape> playSceneShapes = new();
    private readonly List<(PlayShape, Matrix4x4, Matrix4x4)> playCand = new();
    private readonly Dictionary<uint, Task<PlayShape>> playShapeTasks = new();
    private readonly Dictionary<PolyMesh, Task<PlayShape>> playSceneTasks = new();
    /// <summary>
    /// Same MaxValue start as navAt, so distances from it to any real position are huge.
    /// </summary>
    private Vector3 playCandAt = new(float.MaxValue);
    private readonly List<LoadedAddon> addons = new();
    private readonly List<UvMap> uvMaps = new();
    private PropTab propTab = PropTab.Object;
    private float tabMarkY = -1f;
    private int slotListObj = -1;
    private int slotMatId = -1;
    private readonly Dictionary<int, (int, PolyMesh, List<int>)> usedMats = new();
    private readonly List<string> pyMenu = new();
    /// <summary>
    /// Starts true, so the menu counts as out of date before it is first built.
    /// </summary>
    private bool pyMenuDirty = true;
    private readonly List<ScriptRun> pyLog = new();
    private string addonReport = "";
    /// <summary>
    /// Sample script shown in the script editor: it creates a box, adds a 6 by 4 by 3 room at (8,
    /// 0, 0), flips all its faces, gives it a new material, adds a spot light and prints the object
    /// count.
    /// </summary>
    private string pyEditorCode = "import poly\n\n# a box, a room with its faces inside, a material and a light\nbox = poly.create(\"box\", (0, 0, 0), \"crate\")\nroom = poly.add(\"room_01\", poly.Primitives.Box(6, 4, 3), (8, 0, 0))\npoly.MeshOps.FlipAll(room.Mesh); room.Touch()\npoly.set_material(room, poly.new_material(\"wall_paint\"))\npoly.add_light(\"spot\", (8, 0, 2.5))\nprint(len(poly.objects()), \"objects\")\n";
    private string pyEditorOut = "";
    private Vector2 planPan = new(40f, 40f);
    private float planZoom = 32f;
    private int planSelRoom = -1;
    private int planMoveRoom = -1;
    private float planDoorW = 1.2f;
    private float planDoorH = 2.3f;
    private float planWinW = 1.2f;
    private float planWinH = 1.2f;
    private float planWinSill = 0.9f;
    private float planRoomH = 3f;
    public int StairTreadMaterial = -1;
    public bool PlanLive = true;
    private int planSelProp = -1;
    private int planPropDrag = -1;
    /// <summary>
    /// Starts as (-1, 0).
    /// </summary>
    private (int, int) planResize = (-1, 0);
    private List<PlanOpening> planMoveOpenings = new();
    private string planPropKind = "ped";
    private readonly Dictionary<PolyMesh, (Vector3 min, Vector3 max)> planMeshBounds = new();
    public bool FinishSkirting = true;
    public bool FinishFloorDirt = true;
    public bool FinishCeilingDirt = true;
    public bool FinishCornerWear = true;
    public bool FinishFrames = true;
    public bool FinishJoinDoors = true;
    private List<SceneObject> finishLinks = new();
    public float FinishSkirtingHeight = 0.1f;
    public float FinishDirtWidth = 0.18f;
    public Vector3 FinishSkirtingColour = new(0.85f, 0.83f, 0.8f);
    public Vector3 FinishFrameColour = new(0.85f, 0.83f, 0.8f);
    public int FinishTrimTexture = 3;
    /// <summary>
    /// Four material slots starting at -1. RoomMatTile on the next line has the same length, so
    /// slot i pairs with tiling value i: three at 2 and the last at 1.
    /// </summary>
    public readonly int[] RoomMat = { -1, -1, -1, -1 };
    public readonly float[] RoomMatTile = { 2f, 2f, 2f, 1f };
    private int scaleKindPick = -1;
    public bool ScaleCage = true;
    private int cageHover = -1;
    /// <summary>
    /// Per-id tuple of an int and two vectors; the int sits in the same first position as the
    /// version in edgeCache.
    /// </summary>
    private readonly Dictionary<int, (int, Vector3, Vector3)> cageBoundsCache = new();
    private readonly Dictionary<Viewport, ScreenPts> screenPts = new();
    private readonly StringBuilder scriptLog = new();
    public readonly SculptSettings Sculpt = new();
    private int sculptObj = -1;
    private int sculptVersion = -1;
    private readonly List<string> recentCommands = new();
    private string searchText = "";
    /// <summary>
    /// Undo and redo are separate lists of selection states.
    /// </summary>
    private readonly List<SelState> selUndo = new();
    private readonly List<SelState> selRedo = new();
    private int stIndex = -1;
    private readonly Stopwatch stClock = new();
    private readonly List<float> stDts = new();
    private float wpRadius = 0.25f;
    private float wpStrength = 0.35f;
    private int wpNbVersion = -1;
    private readonly Dictionary<int, int> skinPoseHash = new();
    public bool SnapGrid = true;
    public bool SnapVertexT = true;
    public bool SnapEdge = true;
    public bool SnapFace = true;
    public bool SnapAxisConstraint = true;
    private readonly List<Vector3> snapMovingPts = new();
    private int snapTargetObj = -1;
    /// <summary>
    /// Per object id, the splat cloud, a world matrix and a scan. splatLoads and splatErrors below
    /// are keyed by name and ignore case.
    /// </summary>
    private readonly Dictionary<int, (SplatCloud c, Matrix4x4 w, SplatScan s)> splatScans = new();
    private readonly Dictionary<string, Task<SplatCloud>> splatLoads = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> splatErrors = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<SceneObject> splatDraws = new();
    private readonly List<PendingSplat> pendingSplats = new();
    /// <summary>
    /// NaN start, so an equality test against any real frame number fails until a number has been
    /// stored.
    /// </summary>
    private float animShownFrame = float.NaN;
    public bool AnimCameraFollows = true;
    /// <summary>
    /// Keys compare the float exactly, so two frame times differing in the last bit are different
    /// entries.
    /// </summary>
    private readonly HashSet<(int, float)> keySel = new();
    private float uvEditSU = 1f;
    private float uvEditSV = 1f;
    private float toolDoorW = 1.2f;
    private float toolDoorH = 2.3f;
    private float toolWinSill = 0.9f;
    private float toolWinW = 1.2f;
    private float toolWinH = 1.2f;
    private bool toolDoorLeaf = true;
    private bool toolDoorCasing = true;
    private bool toolDoorFacing = true;
    private readonly TrimSettings toolTrim = new();
    private readonly StripSettings toolStrip = new();
    private float toolAoCenter = 0.7f;
    private float toolWearStrength = 4f;
    private float toolWearDamage = 0.7f;
    private int toolSeed = 1;
    private readonly ShadowSettings toolShadow = new();
    private readonly GlowSettings toolGlow = new();
    private float toolVcSplit = 0.55f;
    private float toolSunRadius = 2.5f;
    private bool toolColOriented = true;
    private bool toolColPerPart = true;
    private readonly TripoOptions tripo = new();
    private readonly List<TripoJob> tripoJobs = new();
    private string tripoKeyInput = "";
    private string tripoRetexPrompt = "";
    private int tripoRetopoFaces = 5000;
    private readonly Dictionary<TripoJob, Vector3> tripoJobPlace = new();
    private readonly HashSet<string> tutHeld = new();
    private readonly Dictionary<string, (Vector2 Min, Vector2 Max)> tutRects = new();
    private int renameId = -1;
    private string renameBuf = "";
    private string explorerFilter = "";
    private float extrudeH = 0.5f;
    private float insetA = 0.1f;
    private float bevelH = 0.3f;
    private float bevelO = -0.05f;
    private float weldT = 0.01f;
    private float autoSmoothA = 30f;
    private float boxTile = 1f;
    private bool boxMapWorld = true;
    private bool removeWithVerts = true;
    private Vector3 customColour = new(1f, 1f, 1f);
    private readonly List<string> checkResults = new();
    private CreateKind lastCreateKind = CreateKind.Box;
    private Tool subTypeInTool = Tool.None;
    private string chaosLast = "";
    private int uvMode = 3;
    private readonly HashSet<long> uvCorn = new();
    /// <summary>
    /// All three parts start at -1.
    /// </summary>
    private (int kind, int fi, int c) uvHot = (-1, -1, -1);
    private Vector2 uvPan = new(20f, 20f);
    private float uvZoom = 400f;
    private float uvTargetDensity = 256f;
    private int uvTexSize = 1024;
    private float uvAngle = 45f;
    private int uvXfMode = -1;
    private int uvXfAxis = -1;

    // ---------- walk and fly speed ----------
    public float WalkSpeed = 4f;
    public float FlySpeedFactor = 1f;
    private double flySpeedShownAt = -10;
    /// <summary>
    /// Keyed by Camera, holding two floats per camera named remembered and actual.
    /// </summary>
    private readonly Dictionary<Camera, (float remembered, float actual)> walkDistance = new();

    /// <summary>
    /// Runs after every field initializer above, so Settings is already loaded, the four viewports
    /// exist and each collection is empty but allocated.
    /// </summary>
    public EditorApp(GpuDevice gpu, ImGuiBackend imgui, Form form)
    {
        this.gpu = gpu;
        this.imgui = imgui;
        this.form = form;
        // The scene, outline and line renderers all take the same gpu.Device, so they share one
        // Direct3D 11 device.
        renderer = new SceneRenderer(gpu.Device);
        outline = new OutlineRenderer(gpu.Device);
        lines = new LineBatch(gpu.Device);
        // A stored Max keymap is turned into Blender here, so no session starts with the Max
        // keymap. Both chosen flags are then forced true whatever was saved.
        if (Settings.Keymap == Keymap.Max)
            Settings.Keymap = Keymap.Blender;
        Settings.KeymapChosen = true;
        Settings.ModeChosen = true;
        // The theme is applied from the saved mode and the SolrotixLook value before the first
        // frame draws.
        Theme.Apply(Settings.Mode, Settings.SolrotixLook);
        // Replaces the field's initial true: only the Blender mode starts with one viewport
        // filling the window, and every other mode starts with the 2x2 layout.
        Maximized = Settings.Mode == UiMode.Blender;
        // Viewports[3] is the perspective view. The box from (-4, -4, 0) to (4, 4, 3) is 8 by 8 by
        // 3 metres, centred at (0, 0, 1.5).
        Viewports[3].Camera.Frame(new Vector3(-4f, -4f, 0f), new Vector3(4f, 4f, 3f));
        // Take(3) yields the top, front and left views, in declaration order. OrthoHeight 16 is
        // twice the 8-metre width of the box framed above.
        foreach (var view in Viewports.Take(3))
            view.Camera.OrthoHeight = 16f;
        UpdateTitle();
        // StartApi runs after the renderers exist and the title is set, so the API begins with a
        // fully built editor.
        StartApi();
        // GameMapPatches is a static member, so the editor constructed last sets the callback. The
        // lambda captures this instance and calls ToList, building a fresh list from
        // BuildingPatches on each call.
        GtaExporter.GameMapPatches = st => BuildingPatches(st).ToList();
    }
}
