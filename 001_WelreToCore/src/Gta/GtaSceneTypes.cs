namespace WelreTo.Core.Scenes;

/// <summary>What an object becomes in the game's files.</summary>
public enum GtaObjectType
{
    None = 0,
    // A plain game mesh: what a new object is, and what a Drawable node holds.
    Mesh = None,
    MapObject,
    Model,
    Drawable,
    Collision,
    Col = Collision,
    CollisionGroup,
    Colgroup = CollisionGroup,
    CollisionOnly,
    CollisionMesh,
    CollisionBox,
    CollisionBound,
    CollisionFragment,
    BoundComposite,
    PropCollision,
    TargetCollision,
    MloRoom,
    Room = MloRoom,
    Portal,
    MloPortal = Portal,
    Light,
    Lights,
    Container,
    // A group: a parent that only gathers models (a scene's placed composite).
    Composite,
    Group = Composite,
    Prop,
    Props,
    Interior,
    InteriorShell,
    Mlo,
    MloEntity,
    ArchetypeInstance,
    Archetype,
    BaseObject,
    Building,
    Static,
    Object,
    Door,
    Ped,
    Vehicle,
    Car,
    CarGenerator,
    Cloth,
    Decal,
    Shape,
    InstancedCollection,
    Map,
    MapEntity,
    MapPlacement,
    IPL,
    IplGroup,
    Occluder,
    Marker,
    Locator,
    Foxhole,
    Empty,
    Camera,
    Zone,
    ZoneEntry,
    TimeCycle,
    TimeCycleBox,
    ReflectionBox,
    Aabb,
    Unknown,
}

/// <summary>How an object is placed in the exported map; Auto lets the exporter decide. The first
/// six are in the order of the Role lists of the properties panel.</summary>
public enum GtaRole
{
    Auto = 0,
    Shell,
    Prop,
    Door,
    Exterior,
    Ignore,
    DoorLeaf,
    None,
    KitAsset,
    Piece,
    Furniture,
    Decoration,
    Building,
    Map,
    MapEntity,
    MapProp,
    InteriorEntity,
    JoinedRoot,
    JoinedPart,
    Light,
    Lod,
    Shadow,
    Occlude,
    Occluder,
    Marker,
    WarpTrigger,
    Reference,
    PedReference,
    PedDonor,
    // A bone: a helper of the rig, never a model of its own.
    Dummy,
    Bone = Dummy,
}

/// <summary>The game's light types; a spot light is drawn as a cone.</summary>
public enum GtaLightKind
{
    Point = 0,
    Spot = 1,
    Cone = Spot,
    Capsule = 2,
}

/// <summary>The collision a prop carries: none, its bounding box, its own mesh, or shoot-through.</summary>
public enum GtaPropCollision
{
    None = 0,
    Box,
    Mesh,
    ShootProp,
}

/// <summary>UV animation of an object: none, scrolling, or sprite-sheet frames.</summary>
public enum UvAnimKind
{
    None = 0,
    Scroll = 1,
    Spritesheet = 2,
    Sheet = Spritesheet,
}
