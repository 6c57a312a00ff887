namespace WelreTo.Core.Tools.Modular;

using System.Collections.Generic;
using System.Numerics;
using System.Linq;

/// <summary>A vanilla modular interior loaded from its IPL (built-in, in the asset manager): the
/// rooms as AABBs (for KEEP_ROOM / prop checks) and the entities (for overlay + the pack writer).</summary>
public sealed class VanillaInterior
{
    public string Name = "";                //"v_hospitalroom"
    public string Ytyp = "";                //"v_hospital"
    public List<(string Name, Vector3 Min, Vector3 Max)> Rooms = new();     //the AABBs: the verification fallback AND what a display entity covers when per-room meshes don't exist (the v_bank case)
    public List<VanillaEntity> Entities = new();
    /// <summary>
    /// Computed on each access; keeps first-seen order and compares set names case-sensitively,
    /// unlike the report.
    /// </summary>
    public List<string> Sets => Entities.Select(e => e.Set).Where(s => s != "").Distinct().ToList();
}
