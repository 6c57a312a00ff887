using System.Text.Json;
namespace WelreTo.Editor;

/// <summary>Persisted user preferences — remembered across launches.</summary>
public sealed class AppSettings
{
    /// <summary>
    /// Static and writable, so it can be pointed elsewhere before the first Load or Save; FilePath
    /// is read fresh on each call.
    /// </summary>
    public static string DataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Landenor");
    private static string FilePath => Path.Combine(DataDir, "settings.json");

    /// <summary>Which interface the user last chose, and whether they've been asked yet.</summary>
    public UiMode Mode { get; set; } = UiMode.Blender;
    public bool SolrotixLook { get; set; }
    public bool ModeChosen { get; set; }
    public Keymap Keymap { get; set; } = Keymap.Blender;
    public bool KeymapChosen { get; set; }
    public Dictionary<string, string> CustomKeys { get; set; } = new();
    public List<string> DisabledAddons { get; set; } = new();
    public List<string> FreeKeys { get; set; } = new();
    public float GridStep { get; set; } = 0.1f;
    public int AutosaveMinutes { get; set; } = 3;
    public bool CheckUpdates { get; set; } = true;

    /// <summary>Colour of a face seen from the outside — both -X and +X read the same. Default instance-display blue.</summary>
    public float[] FaceFrontColour { get; set; } = new float[] { 0.19f, 0.36f, 1.00f };

    /// <summary>Colour of a face seen from the inside.</summary>
    public float[] FaceBackColour { get; set; } = new float[] { 1.00f, 0.12f, 0.12f };

    /// <summary>Selected faces — one colour either side, clearly different from the base pair.</summary>
    public float[] SelFrontColour { get; set; } = new float[] { 1.00f, 0.05f, 0.05f };
    public float[] SelBackColour { get; set; } = new float[] { 0.32f, 0.02f, 0.02f };
    public bool ImportMerge { get; set; } = false;
    public bool PreserveUVs { get; set; } = false;
    public bool ExtrudeArrow { get; set; } = false;
    /// <summary>
    /// Zero is what a settings file without this field deserialises to.
    /// </summary>
    public float ViewFocalMm { get; set; }
    public bool ImportYUp { get; set; } = true;     // Y-up glTF converts into mapping's Z-up; off = already Z-up, no swap
    public float ImportScale { get; set; } = 1f;    // 1 = metres, so a glTF imports at its own 1:1 size
    public float ImportSmoothAngle { get; set; } = 40f;
    public string RenderEngine { get; set; } = ""; // chosen engine id; "" = automatic
    public int PhotoQuality { get; set; } = 1;   // 1 / 4 / 16 pixel samples per pixel
    public float PhotoSky { get; set; } = 1f;    // sky + environment light strength
    public float PhotoLamps { get; set; } = 1f;  // intensity of every glowing prop — mapping or textured
    public bool PhotoDenoise { get; set; } = true;
    public bool SunShadows { get; set; } = true;
    public bool ViewportLights { get; set; } = true;
    public bool PhotoSoft { get; set; } = true; // soft / hard shadows
    public bool ApiEnabled { get; set; } = true;
    public int ApiPort { get; set; } = 7820;
    public List<string> RecentFiles { get; set; } = new();
    public float ViewClipStart { get; set; } = 0.05f;
    public float ViewClipEnd { get; set; } = 20000f;
    public List<string> Bookmarks { get; set; } = new();
    public List<string> AssetFolders { get; set; } = new();
    public Dictionary<string, string> LastFolders { get; set; } = new();
    public string? LastFolder { get; set; }
    public string? LibraryFolder { get; set; }
    public string? TripoKey { get; set; }
    public bool TripoChina { get; set; }
    public int PhotoSize { get; set; }
    public int PhotoLight { get; set; } = 0;
    public float PhotoExposure { get; set; }
    public bool PhotoTransparent { get; set; } = false;
    public bool PhotoDof { get; set; } = false;
    public DateTime LastUpdateCheck { get; set; } = DateTime.MinValue;
    public string? KnownUpdateJson { get; set; }   // the release we last saw — re-offered every launch until updated
    public string? SkippedVersion { get; set; }
    public float ExplorerWidth { get; set; }
    public float AssetsDockHeight { get; set; } = 300f;
    public bool Filmic { get; set; }
    public float PanelWidth { get; set; }   // shared last-used width for the side panels
    public bool PanelsOutside { get; set; } = true;  // sidebars outside the viewport rather than floating over it
    public bool AssetsDocked { get; set; } = false;
    // Map lighting, kept as the user sets it.
    public int MapLookVersion { get; set; }   // bumped when a default below changes
    public float MapShadowDistance { get; set; } = 1000f;
    public float MapFogDistance { get; set; } = 12000f;
    public float MapViewDistance { get; set; } = 2f;
    public int Anisotropy { get; set; } = 16;
    public float MapViewRadius { get; set; } = 400f;
    public bool MapViewRadiusOn { get; set; }
    public bool MapSky { get; set; } = true;
    public bool MapLodTree { get; set; } = true;
    public bool MapEngine { get; set; } = true;
    public bool MapFog { get; set; } = true;
    public bool MapWater { get; set; } = true;
    public bool MapWaterWaves { get; set; } = true;
    public bool MapNrLook { get; set; } = true;
    public bool MapHdr { get; set; } = true;
    public bool MapPhysicalSky { get; set; } = true;
    public float MapExposure { get; set; } = 1f;       // manual; with auto this is the key value
    public bool MapOcclusion { get; set; } = true;
    public bool MapBloom { get; set; } = true;
    public bool MapSunRays { get; set; } = true;
    public float MapSunRayStrength { get; set; } = 0.5f;
    public float MapSharpen { get; set; } = 0.35f;
    public bool MapClouds { get; set; } = true;

    /// <summary>GTA V installation for importing map (.ymap) and collision (.ybn) assets.</summary>
    public string? GtaFolder { get; set; }
    /// <summary>Optional OpenIV-style AES key for encrypted GTA archives; blank = plain archives only.</summary>
    public string? GtaKey { get; set; }

    /// <summary>FiveM server resources (server-data/resources) for the Publish dialog.</summary>
    public string? ServerResourcesFolder { get; set; }
    /// <summary>Server restart URL — a cfx.re alias (http://cfx.re/join/...) or local endpoint.</summary>
    public string? ServerRestartUrl { get; set; }
    /// <summary>Optional sv_licenseKey for the local restart fallback.</summary>
    public string? ServerKey { get; set; }
    /// <summary>
    /// Compared and stored as plain text; a value unknown to the reader is kept as written.
    /// </summary>
    public string MapWeather { get; set; } = "Clear";
    public bool MapNightLights { get; set; } = true;
    public float MapLampLight { get; set; } = 1f;

    /// <summary>
    /// Round-trips as a JSON object; keys must be unique, so a duplicate key in a hand-edited file
    /// makes Load fall back to defaults.
    /// </summary>
    public Dictionary<string, long> FamilyOverrides { get; set; } = new();

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                // A file holding the JSON literal null deserialises to null, so it falls back to
                // defaults instead of returning null.
                var s = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
                // The defaults above are taken on what a mapping needs up close, and they have read harshly on
                // anything larger than the square it was tuned for. Carried over from an earlier run, they win
                // over the new default — so this runs once, at a version the defaults above now carry.
                if (s.MapLookVersion < 2)
                {
                    // These four values must match the property initialisers; if a default changes
                    // again, raise the version checked above.
                    s.MapShadowDistance = 1000f;
                    s.MapFogDistance = 12000f;
                    s.MapViewDistance = 2f;
                    s.Anisotropy = 16;
                    // Stamping the version here means a later Save persists it, so the reset runs
                    // once and later user edits to these four values are kept.
                    s.MapLookVersion = 2;
                }
                return s;
            }
        }
        catch { }
        // A fresh instance is stamped as current so it never goes through the lighting reset when
        // it is saved and loaded again.
        return new AppSettings { MapLookVersion = 2 };
    }

    public void Save()
    {
        try
        {
            // The folder may not exist yet on first run; CreateDirectory does nothing when it
            // already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Failures are swallowed, so a save that cannot write leaves the previous file and the
            // user is not told.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }
}
