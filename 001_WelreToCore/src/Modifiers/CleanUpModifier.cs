using System.Text.Json.Serialization;
using WelreTo.Core.Mesh;

namespace WelreTo.Core.Modifiers;

/// <summary>
/// Parametric clean-up modifier — runs the mesh clean pass with the stored
/// options and keeps the report of the last run.
/// </summary>
public sealed class CleanUpModifier : Modifier
{
    public bool Quads;

    /// <summary>
    /// Marked JsonIgnore so the report of the last run is never serialised; it exists only after
    /// Apply has run at least once.
    /// </summary>
    [JsonIgnore]
    public CleanReport? LastReport;

    public float Angle = 0.5f;
    public bool KeepUvSeams = true;
    public bool StraightPoints = true;

    public CleanUpModifier() => Name = "Clean Up";
    public override string TypeName => "Clean Up";
    public override ModifierCategory Category => ModifierCategory.Edit;

    public override PolyMesh Apply(PolyMesh m, bool render)
    {
        var r = MeshClean.Run(m, new CleanOptions
        {
            Angle = Angle,
            KeepUvSeams = KeepUvSeams,
            StraightPoints = StraightPoints,
            Quads = Quads,
        }, out var report);
        // Overwritten on every evaluation, so it always describes the most recent Apply, whether
        // or not that was a render pass.
        LastReport = report;
        return r;
    }
}
