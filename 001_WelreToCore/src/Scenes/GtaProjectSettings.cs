namespace WelreTo.Core.Scenes;

/// <summary>Scene-level settings for a GTA V custom-interior export (one map = one .rpf = one <c>contentunlocks.meta</c>).</summary>
public sealed class GtaProjectSettings
{
    public string ResourceName = "solrotix_new_map";       // interior/context, stream folder + .ymap names
    /// <summary>Export destination — build output goes here: mods/x64/…, the stream
    /// package belongs in mods/update/update.rpf/x64/dlcpacks/&lt;name&gt;/dlc.rpf/….
    /// Empty = the loaded project's folder.</summary>
    public string OutputFolder = "";
    public float Heading;                              // degrees applied to the placed interior
    public bool ExteriorLods;                          // build LOD ymaps for the exterior shell
    public bool SeparateYtd = false;                   // one .ytd per shader instead of a single shared <name>.ytd
    public bool AutoCollision = true;                  // also write a flat trimesh hull as the .ybn
    public bool ShellInLimbo = true;                   // max timecycle flags render the indoor side from outside
    public bool SharedPivot   = true;   // all leaves share a pivot → YTYP/YMAP instancing draws the fixture ONCE per thousands of placements
    public string DefaultEntitySets = "";              // sets active with none ticked: "all" or comma-separated names
    public string EntitySetTints = "";                 // "Name=#RRGGBB" per set — the in-game tint in the editor AND the .ymap editor-mode tint
    public string DeclaredEntitySets = "";             // metaEntitySets incl. eSets the author hides by default
    public int MaxTextureSize = 1024;
    public float PortalMaxGap = 1.0f;                  // metres — extra headroom over auto band (HD interiors up to ~40 m)
    public int MaxVertsPerModel = 60_000;              // split ydr/ydd+ytd pairs above this
    public float[]? OccluderCut;                       // reserved; not written to XML (avoids GetInteriorsMap reboot on invalid crossEdgeIds)
    public float[]? EntranceCut;                       // reserved; not written to XML (same reboot / override risk as OccluderCut)
    public float[]? WindowCut;                         // reserved; not written to XML (same reboot / override risk as OccluderCut)
    public string? EntranceModel;                      // shared exterior door-frame mesh dropped into EVERY room's portal gap
    public float[]? EntranceModelWorld;                // its placed WORLD transform as 16 column-major floats (full author placement)
    public bool WriteXml = true;

    /// <summary>
    /// MemberwiseClone copies the strings and flags, but the four arrays would still be shared, so
    /// each one is copied. After this, editing a cut or transform on the copy leaves the original
    /// settings untouched.
    /// </summary>
    public GtaProjectSettings Clone()
    {
        var copy = (GtaProjectSettings)MemberwiseClone();
        // A null array stays null on the copy, so "not set" survives the clone.
        copy.OccluderCut = OccluderCut?.ToArray();
        copy.EntranceCut = EntranceCut?.ToArray();
        copy.WindowCut = WindowCut?.ToArray();
        // EntranceModelWorld holds 16 floats. Copying it keeps a later edit to the placement on
        // one settings instance from moving the door frame in the other.
        copy.EntranceModelWorld = EntranceModelWorld?.ToArray();
        return copy;
    }
}
