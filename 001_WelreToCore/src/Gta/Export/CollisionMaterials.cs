/*
 * Maps collision material indices to names and back, gives each material a display colour, and
 * offers a short labelled pick list. Lookups do not throw on bad input: unknown names resolve to
 * index 0 and out-of-range indices to "DEFAULT". NameOf and IndexOf therefore round-trip for every
 * valid index and send everything else to the first entry. Colour goes through NameOf, so an
 * invalid index gets the colour of "DEFAULT", which matches no key and comes out orange. Every
 * name in Common appears in Names, so IndexOf finds its real index rather than falling back to 0.
 */
namespace WelreTo.Core.Gta.Export;

/// The 184 gta5 collision material names, indexed by material index.
public static class CollisionMaterials
{
    /// <summary>
    /// A name's position is its material index, which IndexOf, NameOf and Colour all depend on.
    /// Inserting, removing or reordering entries renumbers every later material.
    /// </summary>
    public static readonly string[] Names =
    {
        "DEFAULT","CONCRETE","CONCRETE_POTHOLE","CONCRETE_DUSTY","TARMAC","TARMAC_PAINTED",
        "TARMAC_POTHOLE","RUMBLE_STRIP","BREEZE_BLOCK","ROCK","ROCK_MOSSY","STONE","COBBLESTONE",
        "BRICK","MARBLE","PAVING_SLAB","SANDSTONE_SOLID","SANDSTONE_BRITTLE","SAND_LOOSE",
        "SAND_COMPACT","SAND_WET","SAND_TRACK","SAND_UNDERWATER","SAND_DRY_DEEP","SAND_WET_DEEP",
        "ICE","ICE_TARMAC","SNOW_LOOSE","SNOW_COMPACT","SNOW_DEEP","SNOW_TARMAC","GRAVEL_SMALL",
        "GRAVEL_LARGE","GRAVEL_DEEP","GRAVEL_TRAIN_TRACK","DIRT_TRACK","MUD_HARD","MUD_POTHOLE",
        "MUD_SOFT","MUD_UNDERWATER","MUD_DEEP","MARSH","MARSH_DEEP","SOIL","CLAY_HARD","CLAY_SOFT",
        "GRASS_LONG","GRASS","GRASS_SHORT","HAY","BUSHES","TWIGS","LEAVES","WOODCHIPS","TREE_BARK",
        "METAL_SOLID_SMALL","METAL_SOLID_MEDIUM","METAL_SOLID_LARGE","METAL_HOLLOW_SMALL",
        "METAL_HOLLOW_MEDIUM","METAL_HOLLOW_LARGE","METAL_CHAINLINK_SMALL","METAL_CHAINLINK_LARGE",
        "METAL_CORRUGATED_IRON","METAL_GRILLE","METAL_RAILING","METAL_DUCT","METAL_GARAGE_DOOR",
        "METAL_MANHOLE","WOOD_SOLID_SMALL","WOOD_SOLID_MEDIUM","WOOD_SOLID_LARGE",
        "WOOD_SOLID_POLISHED","WOOD_FLOOR_DUSTY","WOOD_HOLLOW_SMALL","WOOD_HOLLOW_MEDIUM",
        "WOOD_HOLLOW_LARGE","WOOD_CHIPBOARD","WOOD_OLD_CREAKY","WOOD_HIGH_DENSITY","WOOD_LATTICE",
        "CERAMIC","ROOF_TILE","ROOF_FELT","FIBREGLASS","TARPAULIN","PLASTIC","PLASTIC_HOLLOW",
        "PLASTIC_HIGH_DENSITY","PLASTIC_CLEAR","PLASTIC_HOLLOW_CLEAR","PLASTIC_HIGH_DENSITY_CLEAR",
        "FIBREGLASS_HOLLOW","RUBBER","RUBBER_HOLLOW","LINOLEUM","LAMINATE","CARPET_SOLID",
        "CARPET_SOLID_DUSTY","CARPET_FLOORBOARD","CLOTH","PLASTER_SOLID","PLASTER_BRITTLE",
        "CARDBOARD_SHEET","CARDBOARD_BOX","PAPER","FOAM","FEATHER_PILLOW","POLYSTYRENE","LEATHER",
        "TVSCREEN","SLATTED_BLINDS","GLASS_SHOOT_THROUGH","GLASS_BULLETPROOF","GLASS_OPAQUE",
        "PERSPEX","CAR_METAL","CAR_PLASTIC","CAR_SOFTTOP","CAR_SOFTTOP_CLEAR","CAR_GLASS_WEAK",
        "CAR_GLASS_MEDIUM","CAR_GLASS_STRONG","CAR_GLASS_BULLETPROOF","CAR_GLASS_OPAQUE",
        "WATER","BLOOD","OIL","PETROL","FRESH_MEAT","DRIED_MEAT","EMISSIVE_GLASS",
        "EMISSIVE_PLASTIC","VFX_METAL_ELECTRIFIED","VFX_METAL_WATER_TOWER","VFX_METAL_STEAM",
        "VFX_METAL_FLAME","PHYS_NO_FRICTION","PHYS_GOLF_BALL","PHYS_TENNIS_BALL","PHYS_CASTER",
        "PHYS_CASTER_RUSTY","PHYS_CAR_VOID","PHYS_PED_CAPSULE","PHYS_ELECTRIC_FENCE",
        "PHYS_ELECTRIC_METAL","PHYS_BARBED_WIRE","PHYS_POOLTABLE_SURFACE","PHYS_POOLTABLE_CUSHION",
        "PHYS_POOLTABLE_BALL","BUTTOCKS","THIGH_LEFT","SHIN_LEFT","FOOT_LEFT","THIGH_RIGHT",
        "SHIN_RIGHT","FOOT_RIGHT","SPINE0","SPINE1","SPINE2","SPINE3","CLAVICLE_LEFT",
        "UPPER_ARM_LEFT","LOWER_ARM_LEFT","HAND_LEFT","CLAVICLE_RIGHT","UPPER_ARM_RIGHT",
        "LOWER_ARM_RIGHT","HAND_RIGHT","NECK","HEAD","ANIMAL_DEFAULT","CAR_ENGINE","PUDDLE",
        "CONCRETE_PAVEMENT","BRICK_PAVEMENT","PHYS_DYNAMIC_COVER_BOUND","VFX_WOOD_BEER_BARREL",
        "WOOD_HIGH_FRICTION","ROCK_NOINST","BUSHES_NOINST","METAL_SOLID_ROAD_SURFACE",
        "STUNT_RAMP_SURFACE","TEMP_01","TEMP_02"
    };

    public static int IndexOf(string name)
    {
        // Matching is exact and case-sensitive, so "tarmac" or "TARMAC " is not found. No entry is
        // null, so a null name also yields -1.
        int i = Array.IndexOf(Names, name);
        // Any name not found maps to 0, which is "DEFAULT", the same result as asking for
        // "DEFAULT" itself.
        return i >= 0 ? i : 0;
    }

    /// <summary>
    /// Negative indices and indices at or past the array's length return "DEFAULT" instead of
    /// throwing.
    /// </summary>
    public static string NameOf(int index) => index >= 0 && index < Names.Length ? Names[index] : "DEFAULT";

    /// Display colour of a material: the first key contained in its name wins; anything
    /// unknown is orange.
    public static System.Numerics.Vector3 Colour(int index)
    {
        string n = NameOf(index);
        // Keys are tested in order as substrings, so the earlier key wins: "CAR_GLASS_WEAK" and
        // "EMISSIVE_GLASS" get the glass colour, "ICE_TARMAC" gets tarmac grey, and
        // "VFX_METAL_FLAME" gets the metal colour rather than the VFX one. The underscore in
        // "CAR_" keeps "CARPET_SOLID" and "CARDBOARD_BOX" from matching it. The key table is built
        // anew on every call.
        foreach (var (key, r, g, b) in new (string Key, float R, float G, float B)[]
        {
            ("GLASS",.45f,.85f,1), ("PERSPEX",.45f,.85f,1), ("WATER",.15f,.45f,1), ("PUDDLE",.15f,.45f,1),
            ("TARMAC",.32f,.32f,.36f), ("RUMBLE",.32f,.32f,.36f), ("CONCRETE",.66f,.66f,.64f),
            ("PAVING",.7f,.68f,.62f), ("BREEZE",.66f,.66f,.64f), ("BRICK",.78f,.36f,.24f),
            ("MARBLE",.92f,.9f,.86f), ("CERAMIC",.95f,.95f,.95f), ("ROOF",.6f,.25f,.2f),
            ("ROCK",.5f,.47f,.42f), ("STONE",.5f,.47f,.42f), ("COBBLE",.55f,.5f,.45f),
            ("SANDSTONE",.85f,.72f,.5f), ("SAND",.95f,.85f,.5f), ("SNOW",.95f,.97f,1), ("ICE",.8f,.92f,1),
            ("GRAVEL",.6f,.58f,.52f), ("DIRT",.55f,.4f,.25f), ("MUD",.42f,.3f,.18f), ("SOIL",.5f,.35f,.2f),
            ("CLAY",.7f,.45f,.3f), ("MARSH",.35f,.4f,.2f), ("GRASS",.3f,.75f,.25f), ("HAY",.85f,.75f,.35f),
            ("BUSHES",.2f,.55f,.2f), ("LEAVES",.4f,.6f,.15f), ("TWIGS",.5f,.4f,.2f), ("TREE_BARK",.45f,.3f,.15f),
            ("METAL",.45f,.55f,.75f), ("CAR_",.5f,.5f,.85f), ("WOOD",.72f,.48f,.22f), ("LAMINATE",.8f,.6f,.35f),
            ("CARPET",.75f,.25f,.45f), ("LINOLEUM",.6f,.75f,.6f), ("CLOTH",.8f,.4f,.6f), ("LEATHER",.5f,.3f,.2f),
            ("PLASTER",.9f,.88f,.8f), ("PLASTIC",.95f,.55f,.85f), ("RUBBER",.25f,.25f,.25f),
            ("FIBREGLASS",.8f,.8f,.6f), ("TARPAULIN",.3f,.5f,.3f), ("CARDBOARD",.75f,.6f,.4f), ("PAPER",.95f,.95f,.9f),
            ("FOAM",.95f,.9f,.6f), ("POLYSTYRENE",.95f,.95f,.95f), ("PHYS_",.9f,.2f,.9f), ("VFX_",1,.3f,.1f),
            ("EMISSIVE",1,.95f,.4f), ("STUNT",1,.2f,.2f)})
            if (n.Contains(key)) return new System.Numerics.Vector3(r, g, b);
        // Reached for names that contain none of the keys, such as "DEFAULT", "HEAD" or
        // "TVSCREEN".
        return new System.Numerics.Vector3(1f, 0.55f, 0.15f);
    }

    /// A short list of common materials to pick from: display label and material name.
    public static readonly (string Label, string Name)[] Common =
    {
        ("Concrete","CONCRETE"),("Tarmac","TARMAC"),("Brick","BRICK"),("Marble","MARBLE"),
        ("Ceramic tiles","CERAMIC"),
        ("Wood floor","WOOD_SOLID_POLISHED"),("Wood","WOOD_SOLID_MEDIUM"),("Carpet","CARPET_SOLID"),
        ("Linoleum","LINOLEUM"),
        ("Metal","METAL_SOLID_MEDIUM"),("Metal hollow","METAL_HOLLOW_MEDIUM"),("Plaster wall","PLASTER_SOLID"),
        ("Glass","GLASS_OPAQUE"),
        ("Grass","GRASS"),("Gravel","GRAVEL_SMALL"),("Sand","SAND_COMPACT"),("Rock","ROCK"),
        ("Plastic","PLASTIC"),("Rubber","RUBBER")
    };
}
