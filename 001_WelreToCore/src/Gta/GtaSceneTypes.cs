namespace WelreTo.Core.Scenes;

/// <summary>What an object becomes in the game's files.</summary>
public enum GtaObjectType
{
    // The first seven stand in the order of the GTA type combo, which casts its index to this type;
    // 0 is what a new object is.
    Mesh = 0,
    None = Mesh,
    MapObject = Mesh,
    Collision,
    Col = Collision,
    MloRoom,
    Room = MloRoom,
    Portal,
    MloPortal = Portal,
    Drawable,
    Light,
    CollisionGroup,
    Colgroup = CollisionGroup,
    Model,
    CollisionOnly,
    CollisionMesh,
    CollisionBox,
    CollisionBound,
    BoundComposite,
    PropCollision,
    TargetCollision,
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
    Unknown,
    CollisionFragment = CollisionGroup,
    Aabb = Collision,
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
    PedDonor,
    // A bone: a helper of the rig, never a model of its own.
    Dummy,
    Bone = Dummy,
    // A piece for scale (the ped reference) is never exported.
    Piece = Ignore,
    PedReference = Ignore,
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
