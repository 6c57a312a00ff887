using System.Numerics;
using System.Text.Json.Serialization;

namespace WelreTo.Core.Paint;

public sealed class PaintLayer {
    public int Id;
    public string Name = "Layer";
    /// <summary>
    /// Folders are referenced by index, not Id, so reordering the layer list must update this.
    /// </summary>
    public int Folder = -1; // layer index of a containing LayerKind.Folder, -1 at the root
    public LayerKind Kind;
    public bool Collapsed;
    public bool Visible = true;
    public PaintBlend Blend;
    public float Opacity = 1f;
    public bool UseColor = true, UseHeight, UseRough = true, UseMetal, UseEmissive, UseAlpha;
    public Vector3 Color = new(0.5f, 0.5f, 0.5f);
    public float Height = 0.5f, Rough = 0.6f;
    public float Metal, Emissive;
    public float Alpha = 1f;
    public float ColorNoise, HeightNoise, NoiseScale = 8f;
    public FillPattern Pattern;
    /// <summary>Pattern colour, alongside the layer colour.</summary>
    public Vector3 PatternColor = new(0.15f, 0.12f, 0.10f);
    /// <summary>Cell scale for the pattern.</summary>
    public float PatternScale = 4f;
    /// <summary>Grout roughness for Brick; below 0 it borrows the main Rough.</summary>
    public float PatternRough = -1f;
    public float PatternRelief;
    /// <summary>Warp the pattern lookup by the fill noise; 0 keeps soft mask edges clean.</summary>
    public float Warp;
    public float WarpScale = 2f;
    /// <summary>World size of one texture tile, in metres.</summary>
    public float TileMetres = 2f;
    /// <summary>How far the sampled height offsets along the surface normal.</summary>
    public float TexHeightAmount = 0.35f;
    /// <summary>
    /// Graph is deep-copied in CloneLayer, through its own Copy.
    /// </summary>
    public NodeGraph? Graph;
    /// <summary>Imported texture source paths per map slot.</summary>
    public string? TexDiffuse, TexSpec, TexHeight;
    public MaskGen Mask;
    public float MaskBreakup;
    public bool MaskInvert;
    public int Seed;
    /// <summary>Per-layer, per-element mask coverage, 0..1.</summary>
    [JsonIgnore]
    public float[]? Cover;
    /// <summary>Painted payload per element.</summary>
    [JsonIgnore] public Vector3[]? PColor;
    [JsonIgnore] public float[]? PHeight, PRough;
    [JsonIgnore] public float[]? PMetal, PEmis, PAlpha;
    [JsonIgnore]
    internal bool texDirty = true;
    [JsonIgnore]
    public bool HasTextures => TexDiffuse != null || TexSpec != null || TexHeight != null;
    [JsonIgnore]
    internal Vector3[]? texColor;
    [JsonIgnore]
    internal float[]? texRough, texHeight;
    /// <summary>Call after any texture swap so the texture samples are rebuilt.</summary>
    public void TexturesChanged() { texDirty = true; }
    public float MaskThreshold = 0.5f;
    public float MaskContrast = 4f;
    public float MaskNoiseScale = 12f;
    /// <summary>Per-element paint under the mask.</summary>
    [JsonIgnore]
    public float[]? PaintedMask;
    /// <summary>Elements the mask generator runs on; empty means every masked element.</summary>
    public List<int> MaskParts = new();
    /// <summary>Which "this element" the mask generator runs on.</summary>
    public FillScope MaskPartScope = FillScope.Element;
    /// <summary>Painted per-element mask edits.</summary>
    [JsonIgnore]
    public float[]? MaskPaint;
    public List<PaintFilter> Filters = new();
    [JsonIgnore]
    public bool IsFolder => Kind == LayerKind.Folder;
    [JsonIgnore]
    internal float[]? maskCache;
    [JsonIgnore]
    internal bool maskDirty = true;
    /// <summary>Call whenever the generator changes so the next ComputeLayerMask re-evaluates.</summary>
    public void MaskChanged() { maskDirty = true; }

    /// <summary>Full copy for stack-edit undo. Every per-element array gets cloned, not shared,
    /// so a paint stroke after the snapshot cannot reach behind it.</summary>
    public PaintLayer CloneLayer() {
        // MemberwiseClone shares every reference, so each array, list and graph below must be
        // replaced or the clone would alias the original.
        var l = (PaintLayer)MemberwiseClone();
        l.Cover = (float[]?)Cover?.Clone();
        l.PColor = (Vector3[]?)PColor?.Clone();
        l.PHeight = (float[]?)PHeight?.Clone();
        l.PRough = (float[]?)PRough?.Clone();
        l.PMetal = (float[]?)PMetal?.Clone();
        l.PEmis = (float[]?)PEmis?.Clone();
        l.PAlpha = (float[]?)PAlpha?.Clone();
        l.PaintedMask = (float[]?)PaintedMask?.Clone();
        l.MaskPaint = (float[]?)MaskPaint?.Clone();
        // Caches are dropped rather than shared, so a clone never reads or writes its parent's
        // cached data.
        l.maskCache = null; l.maskDirty = true; // the clone recomputes, its parent keeps its cache
        l.texColor = null; l.texRough = null; l.texHeight = null; l.texDirty = true;
        l.Filters = Filters.Select(f => f.Copy()).ToList();
        // MaskParts may be null after JSON load, so a null becomes an empty list here.
        l.MaskParts = new List<int>(MaskParts ?? new());
        l.Graph = Graph?.Copy();
        return l;
    }
    /// <summary>JSON for the Save/Load layer buttons: every field except the per-element arrays.</summary>
    public string SettingsJson() => System.Text.Json.JsonSerializer.Serialize(this, PaintJson.Options);
    /// <summary>
    /// Returns null when the JSON is the literal null. A loaded layer has no per-element arrays and
    /// dirty caches.
    /// </summary>
    public static PaintLayer? FromSettingsJson(string json)
        => System.Text.Json.JsonSerializer.Deserialize<PaintLayer>(json, PaintJson.Options);
}

public static class PaintJson {
    /// <summary>
    /// IncludeFields is required because the layer and filter settings are public fields, not
    /// properties. Enums are stored by name, so renaming a member breaks saved files.
    /// </summary>
    public static readonly System.Text.Json.JsonSerializerOptions Options = new() {
        IncludeFields = true, WriteIndented = false,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
    };
}
