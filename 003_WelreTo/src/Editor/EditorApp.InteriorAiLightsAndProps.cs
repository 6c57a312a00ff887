/*
 * Builds the lights and game furniture for a generated interior, and picks the GTA building whose
 * facade that interior is fitted to. AddInteriorLights spreads point lights in a grid under each
 * room's ceiling. The building commands read a model or the selected map building, report its
 * analysis and edit its facade openings. PumpInteriorAi is meant to be called again and again and
 * moves a staged build forward through the ia* fields: catalogue, game files, role book, facing
 * profiles, furnishing, a worker that reads the models, and finally adding the props inside one Do
 * call. The facing profiles live in a JSON file that both BuildProfiles and InteriorAiSetFront
 * read and write.
 */
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.RegularExpressions;
using WelreTo.Core;
using WelreTo.Core.Addons;
using WelreTo.Core.Gta.Game;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, IAddonHost
{
    void AddInteriorLights(Core.Tools.Interior.InteriorLayoutResult lay, Core.Tools.Interior.InteriorBrief b)
    {
        // The folder is added only when missing, so rebuilding lights does not list it twice.
        if (!Scene.Folders.Contains(InteriorFolder)) Scene.Folders.Add(InteriorFolder);
        // A null LightColour becomes an empty key, and the lookup is lower-cased. When no colour
        // matches, colour stays null and every light falls back to a colour temperature.
        var colour = Core.Tools.Interior.InteriorMaterials.Colours.TryGetValue((b.Style.LightColour ?? "").ToLowerInvariant(),
            out var c) ? c : (System.Numerics.Vector3?)null;
        // Counts party lights across all rooms, so the colour alternation carries on from one room
        // to the next.
        var n = 0;
        foreach (var r in lay.Rooms)
        {
            var span = r.Max - r.Min;
            // About one light per 4.5 m of room, and never fewer than one. A 10 m span gives
            // round(2.22) = 2 columns, while a 1.8 m span rounds to 0 and is raised to 1.
            var cols = Math.Max(1, (int)MathF.Round(span.X / 4.5f)); var rows = Math.Max(1, (int)MathF.Round(span.Y / 4.5f));
            for (var ix = 0; ix < cols; ix++) for (var iy = 0; iy < rows; iy++)
            {
                // Each light sits at the centre of its grid cell, 0.3 m below the ceiling height,
                // and the point is passed through IaW.
                var pos = IaW(new System.Numerics.Vector3(r.Min.X + span.X * (ix + 0.5f) / cols,
                    r.Min.Y + span.Y * (iy + 0.5f) / rows, r.Plan.FloorZ + r.Plan.Height - 0.3f));
                var o = Scene.Add("light_" + r.Plan.Name, new PolyMesh(), pos, GtaObjectType.Light);
                o.Name = NextName("light_" + r.Plan.Name); o.Folder = InteriorFolder;
                // The range covers the larger cell side plus a margin. In a 10 x 8 room there are
                // 2 x 2 cells of 5 x 4 m, so the range is 5 * 0.9 + 1.5 = 6.
                var range = MathF.Max(span.X / cols, span.Y / rows) * 0.9f + 1.5f;
                o.Gta.Light = new GtaLight
                {
                    Kind = GtaLightKind.Point, Range = range,
                    Intensity = (b.Style.Dirt > 0.6f ? 3f : 4f + 4f * b.Style.Luxury) * iaCond.Light,
                    InteriorOnly = true, CastShadows = cols * rows <= 2,
                };
                // Even-numbered party lights take the style colour, and odd ones are blended 60%
                // toward blue. n only advances on this branch.
                if (colour is { } q && r.Type is "club" or "vip" or "bar")   // party lighting
                    o.Gta.Light.Colour = (n++ % 2 == 0) ? q : System.Numerics.Vector3.Lerp(q, new System.Numerics.Vector3(0.1f, 0.3f, 1f), 0.6f);
                else { o.Gta.Light.UseTemperature = true; o.Gta.Light.Temperature = b.Style.LightKelvin; }
                o.WireColour = new System.Numerics.Vector3(1f, 0.85f, 0.4f);
            }
        }
    }

    /// <summary>MODEL mode: read a GTA building model directly (no map needed).</summary>
    public string InteriorAiUseBuilding(string name)
    {
        if (game == null) return "game files not open";
        // Only an exact, case-insensitive name match counts, even though Search may return looser
        // hits.
        var asset = game.Search(name).FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (asset == null) return "no game model " + name;
        asset = LatestVersion(asset);
        // The mode check comes after the lookup, so a missing model is reported first even in MAP
        // mode.
        if (MapMode) return "MODEL mode only (MAP: select it and use InteriorAiUseSelectedBuilding)";
        PickBuildingModel(asset);
        return "reading " + asset.Name;
    }

    /// <summary>MAP mode: read the facade of the placed building you have selected.</summary>
    public string InteriorAiUseSelectedBuilding()
    {
        // Only a placed object with a map archetype counts as a building here.
        if (Current == null || string.IsNullOrEmpty(Current.Gta.MapArchetype)) return "select a map building first";
        PickBuildingFromMap(Current);
        return "reading " + Current.Gta.MapArchetype;
    }

    /// <summary>
    /// Reading this property also advances the building read, because PumpBuilding runs before the
    /// task is checked.
    /// </summary>
    public bool InteriorAiBuildingBusy { get { PumpBuilding(); return iaBldTask != null; } }

    public string InteriorAiBuildingInfo
    {
        get
        {
            PumpBuilding();
            if (iaBld?.An == null) return "none";
            var a = iaBld.An;
            // Angle is stored in radians and shown in degrees. Openings switched off are marked
            // "(off)".
            return $"{iaBld.Name} angle {a.Angle * 180 / MathF.PI:0.0} ground {a.GroundZ:0.00} inside {a.InsideArea:0} " +
                $"rect {a.Size.X:0.0}x{a.Size.Y:0.0} corner {a.Corner} entrance {iaBld.Entrance} entranceInRect {a.EntranceInRect}; " +
                string.Join("; ", a.Openings.Select((o, i) => $"#{i} {(o.Door ? "door" : "window")} {o.Width:0.0}m at {o.At.X:0.0},{o.At.Y:0.0},{o.At.Z:0.0} {o.Source}{(o.Use ? "" : " (off)")}")) + "; " + string.Join(" ", a.Notes);
        }
    }

    public void InteriorAiSetEntrance(int i) => SetEntrance(i);

    /// <summary>Add a window or door on the facade at a picked point (a door becomes the entrance).</summary>
    public string InteriorAiAddOpening(System.Numerics.Vector3 world, bool door)
    {
        // The null-conditional chain also covers having no building analysed yet. OpeningAt
        // returns null when the point is not on the facade.
        var o = iaBld?.An?.OpeningAt(world, door);
        if (o == null) return "not on the facade";
        // A non-null opening implies iaBld and its An exist, which the null-forgiving operators
        // rely on.
        iaBld!.An!.Openings.Add(o);
        // The new door is the last entry, so its index is Count - 1.
        if (door) SetEntrance(iaBld.An.Openings.Count - 1);
        return o.ToString()!;
    }

    public void InteriorAiClearBuilding() => ClearBuilding();

    /// <summary>Real GTA props by name, for the authored set and the catalogue merge.</summary>
    static IEnumerable<Core.Tools.Interior.PropStat> GameModelsMatching(GameFiles g, Regex rx)
    {
        var seen = 0;
        foreach (var m in g.Models)
        {
            // Only .ydr and .yft models are considered.
            if (m.Ext != ".ydr" && m.Ext != ".yft") continue;
            if (!rx.IsMatch(m.Name)) continue;
            var n = m.Name.ToLowerInvariant();
            // && binds tighter than ||, so the hei_heist_ prefix is skipped only together with
            // cs_. Names containing _lod or slod are always skipped.
            if (n.Contains("_lod") || n.Contains("slod") || n.StartsWith("hei_heist_") && n.Contains("cs_")) continue;
            // Models without an archetype bounding box are skipped.
            if (g.ArchetypeBox(m.Hash) is not var (mn, mx)) continue;
            var s = new Core.Tools.Interior.PropStat
            {
                Name = n, Type = "game", Count = 0,
                Min = [mn.X, mn.Y, mn.Z], Max = [mx.X, mx.Y, mx.Z],
            };
            s.Yaw[0] = 1;
            yield return s;
            // The counter rises after each yield, so the sequence stops once 401 props have been
            // returned.
            if (++seen > 400) yield break;
        }
    }

    /// <summary>
    /// The story wanted pieces by name ("a coffee table", "a bed"): our
    /// catalogue when it has one, otherwise the first game model whose name
    /// carries the word.
    /// </summary>
    static List<Core.Tools.Interior.PropStat> WantedProps(Core.Tools.Interior.InteriorBrief? b, Core.Tools.Interior.PropCatalogue cat,
        GameFiles g, List<string> notes)
    {
        var outList = new List<Core.Tools.Interior.PropStat>();
        // With no brief or no wanted list, the result is empty and no notes are added.
        if (b?.Wanted == null) return outList;
        foreach (var words in b.Wanted)
        {
            // Each entry in Wanted is a group of words. The catalogue piece whose name contains
            // any of them (case-sensitively) and that has the highest Count wins.
            var hit = cat.ByType.Values.SelectMany(l => l)
                .Where(s => words.Any(s.Name.Contains)).OrderByDescending(s => s.Count).FirstOrDefault();
            if (hit != null) { outList.Add(hit); continue; }
            // Not in our catalogue yet: the first real game model that carries
            // the words and has a furniture-like size.
            Core.Tools.Interior.PropStat? got = null;
            // Game models are tried shortest name first, and at most 20 are looked at per wanted
            // item.
            foreach (var m in g.Models.Where(m => (m.Ext == ".ydr" || m.Ext == ".yft")
                         && words.Any(w => m.Name.Contains(w, StringComparison.OrdinalIgnoreCase)))
                         .OrderBy(m => m.Name.Length).Take(20))
            {
                if (g.ArchetypeBox(m.Hash) is not var (mn, mx)) continue;
                var sz = mx - mn;
                // The size filter keeps furniture-like boxes: at least 0.3 m tall, a footprint of
                // at least 0.2 m², and no side over 6 m. A 2 x 1 x 0.5 bed passes, but a 0.3 x 0.3
                // lamp base (0.09 m²) does not.
                if (sz.Z < 0.3f) continue;
                if (sz.X * sz.Y < 0.2f || MathF.Max(sz.X, sz.Y) > 6f) continue;
                got = new Core.Tools.Interior.PropStat
                {
                    Name = m.Name.ToLowerInvariant(), Type = "wanted", Count = 1,
                    Min = [mn.X, mn.Y, mn.Z], Max = [mx.X, mx.Y, mx.Z],
                };
                got.Yaw[0] = 1;
                break;
            }
            if (got != null) outList.Add(got);
            else notes.Add($"No game model found for '{words[0]}'.");
        }
        return outList;
    }

    static string ProfilesPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Landenor", "prop_profiles.json");

    /// <summary>
    /// The cached furniture profiles (owns the profile file): load them,
    /// update them from the catalogue, read the front of the furniture
    /// families from their geometry where not yet validated, then save.
    /// </summary>
    static Core.Tools.Interior.PropProfiles BuildProfiles(GameFiles g, Core.Tools.Interior.PropCatalogue cat, Core.Tools.Interior.RoleBook book)
    {
        var p = new Core.Tools.Interior.PropProfiles();
        // An unreadable or malformed file is ignored and the profiles start empty; the file is then not written over.
        var loaded = true;
        // A missing file leaves loaded true, so the file is created at the end. Only a read or
        // parse failure blocks the write.
        try { if (File.Exists(ProfilesPath)) p = Core.Tools.Interior.PropProfiles.FromJson(File.ReadAllText(ProfilesPath)); } catch { loaded = false; }
        // The catalogue update runs before the geometry pass, so profiles for new pieces exist
        // when p.Get looks them up.
        p.Update(cat, book);
        foreach (var family in new[] { "bed", "sofa", "armchair", "dchair", "ochair", "toilet", "booth" })
        {
            if (!book.ByRole.TryGetValue(family, out var list)) continue;
            // Only the first 14 pieces of each family are examined, which bounds the model reads
            // on the worker.
            foreach (var s in list.Take(14))
            {
                var pr = p.Get(s.Name);
                // Pieces without a profile, pieces already validated and pieces whose front
                // already came from geometry are left alone.
                if (pr == null || pr.Validation == "validated" || pr.FrontSource == "geometry") continue;
                try
                {
                    var hash = Core.Gta.Map.MapDocument.Hash(s.Name);
                    var l = LoadArchetype(g, hash, g.FindModel(hash));
                    if (l?.Mesh != null) Core.Tools.Interior.PropProfiles.FrontFromGeometry(pr, l.Mesh.Verts);
                }
                catch { }
            }
        }
        if (loaded) try { Directory.CreateDirectory(Path.GetDirectoryName(ProfilesPath)!); File.WriteAllText(ProfilesPath, p.ToJson()); } catch { }
        return p;
    }

    /// <summary>Select the furniture, give what you saw, and fix which way it faces.</summary>
    public string InteriorAiSetFront(SceneObject? o, System.Numerics.Vector2 worldDir)
    {
        if (o == null || o.Gta.GameArchetype == null || game == null) return "Select a game prop placed by Interior AI.";
        // The world direction is turned into the prop's local frame, then snapped to its dominant
        // axis. For a prop yawed 90°, a world direction (1, 0) becomes local (0, -1), which gives
        // "-y".
        var q = System.Numerics.Quaternion.Inverse(o.Rotation);
        var local = System.Numerics.Vector3.Transform(new System.Numerics.Vector3(worldDir, 0), q);
        var side = MathF.Abs(local.X) > MathF.Abs(local.Y) ? local.X > 0 ? "+x" : "-x" : local.Y > 0 ? "+y" : "-y";
        // Profiles are loaded here when no build has filled them yet. A parse error is not caught
        // at this point.
        iaProfiles ??= File.Exists(ProfilesPath) ? Core.Tools.Interior.PropProfiles.FromJson(File.ReadAllText(ProfilesPath))
            : new Core.Tools.Interior.PropProfiles();
        // A missing archetype box falls back to a unit box from zero to one.
        var box = game.ArchetypeBox(Core.Gta.Map.MapDocument.Hash(o.Gta.GameArchetype)) ?? (System.Numerics.Vector3.Zero, System.Numerics.Vector3.One);
        iaProfiles.SetFront(o.Gta.GameArchetype, side, box.Item1, box.Item2);
        // A failed write is ignored, but the in-memory profile is already changed for this
        // session.
        try { File.WriteAllText(ProfilesPath, iaProfiles.ToJson()); } catch { }
        return $"{o.Gta.GameArchetype}: front is {side} (validated, used for every next interior).";
    }

    /// <summary>Pump the background room build: learn the catalogue, load the game, then add the props.</summary>
    void PumpInteriorAi()
    {
        // With no pending build or layout there is nothing to do.
        if (iaPending == null || iaLayout == null) return;
        if (iaLoadTask == null)
        {
            if (iaCatalogue == null)
            {
                // Catalogue learning is started, or restarted once a previous attempt has
                // finished.
                if (iaLearnTask == null || iaLearnTask.IsCompleted) EnsureCatalogue();
                // When nothing is learning and no game is open or loading, no later call could
                // progress, so the pending build is dropped.
                if (iaLearnTask == null && game == null && gameTask == null) iaPending = null;
                return;
            }
            if (game == null)
            {
                if (gameTask == null || gameTask.IsCompleted)
                {
                    // If the configured folder does not look like GTA V, the rooms stay without
                    // props and the build ends here.
                    if (GameFiles.LooksLikeGta(Settings.GtaFolder, out _)) StartGameLoad(Settings.GtaFolder);
                    else { iaStatus = "No GTA V folder: rooms built without game props."; iaPending = null; }
                }
                return;
            }
            // Find the game's own props by NAME, not only our catalogue: the
            // pieces that actually exist answer "a tv cabinet", "a bed",
            // "a washbasin" and so on.
            if (iaBook == null)
                iaBook = Core.Tools.Interior.RoleBook.Build(iaCatalogue!, rx => GameModelsMatching(game!, rx));
            // Which way the game's furniture faces: computed once on a worker,
            // then reused by every furnished interior.
            if (iaProfiles == null)
            {
                if (iaProfileTask == null)
                {
                    // The fields are copied into locals so the worker keeps the values taken at
                    // this moment.
                    var gtmp = game!; var b0 = iaBook; var cat = iaCatalogue!;
                    iaStatus = "Finding which way the game's furniture faces…";
                    iaProfileTask = Task.Run(() => BuildProfiles(gtmp, cat, b0));
                }
                if (!iaProfileTask.IsCompleted) return;
                // A failed profile task yields empty profiles, so furnishing still goes ahead.
                iaProfiles = iaProfileTask.IsCompletedSuccessfully ? iaProfileTask.Result : new Core.Tools.Interior.PropProfiles();
                iaProfileTask = null;
            }
            // Collects notes from WantedProps, the furnisher and the door check. Up to 12 of them
            // are appended to the report.
            var missing = new List<string>();
            var wanted = WantedProps(iaBrief, iaCatalogue!, game!, missing);
            iaKitchens ??= KitchenSets(game!);
            var placements = Core.Tools.Interior.InteriorFurnisher.Furnish(iaLayout,
                iaCatalogue!, new Core.Tools.Interior.InteriorFurnisher.Options
                {
                    Seed = iaPendingSeed, Luxury = iaBrief?.Style.Luxury ?? 0.5f, Doors = iaDoors,
                    Wanted = wanted, Book = iaBook, Profiles = iaProfiles, Door = iaDoor, DoorFor = iaDoorFor,
                    Look = iaBrief?.Style.Look ?? "", Kitchens = iaKitchens, Dirt = iaCond?.Dirt ?? 0,
                }, missing);
            // The door check reports up to four problems, or else how many doors were placed.
            if (iaDoors) { var cat = iaCatalogue!; InteriorAiDoorProblems = Core.Tools.Interior.InteriorFurnisher.CheckDoors(iaLayout, placements, n => cat.Doors.FirstOrDefault(d => d.Name == n), iaDoorFor); missing.Add(InteriorAiDoorProblems.Count > 0 ? "doors: " + string.Join("; ", InteriorAiDoorProblems.Take(4)) : $"doors: {placements.Count(p => p.Door)} in their frames"); }
            if (missing.Count > 0) InteriorAiReport += " (" + string.Join("; ", missing.Take(12)) + ")";
            // Props switched off: only the doors are placed.
            if (!iaProps)
                placements = placements.Where(p => p.Door).ToList();
            // iaPending now holds the placements instead of the earlier marker. Once iaLoadTask is
            // set, the next call takes the waiting branch below.
            iaPending = placements;
            var g = game!;
            // Each archetype is read once, however many times it is placed.
            var names = placements.Select(p => p.Archetype).Distinct().ToList();
            iaStatus = $"Reading {names.Count} game models…";
            iaLoadTask = Task.Run(() =>
            {
                // Every archetype from one type index, read off the main thread.
                var res = new Dictionary<string, ArchLoad>();
                // The type index is built once before the parallel loop, so the worker threads
                // share it.
                g.BuildTypeIndex();
                // Geometry parses on four threads; results are gathered under
                // a lock.
                Parallel.ForEach(names, new ParallelOptions { MaxDegreeOfParallelism = 4 }, n =>
                {
                    try
                    {
                        var h = Core.Gta.Map.MapDocument.Hash(n);
                        var l = LoadArchetype(g, h, g.FindModel(h));
                        // Meshes with no faces, and models that throw, are left out. Their
                        // placements are later counted as not found.
                        if (l?.Mesh != null && l.Mesh.Faces.Count > 0)
                            lock (res) res[n] = l;
                    }
                    catch { }
                });
                return res;
            });
            return;
        }
        if (!iaLoadTask.IsCompleted) return;
        var loads = iaLoadTask.IsCompletedSuccessfully ? iaLoadTask.Result : new Dictionary<string, ArchLoad>();
        var pl = iaPending!;
        // Both fields are cleared before adding, so a new build can start right after this one.
        iaPending = null; iaLoadTask = null;
        var made = 0; var notFound = 0;

        Do("Interior AI props", () =>
        {
            if (!Scene.Folders.Contains(InteriorFolder)) Scene.Folders.Add(InteriorFolder);
            // Keyed by archetype: all placements of the same model share one cloned mesh and one
            // instance key.
            var cache = new Dictionary<string, (PolyMesh, string)>();
            foreach (var pl1 in pl)
            {
                if (!loads.TryGetValue(pl1.Archetype, out var load)) { notFound++; continue; }
                if (!cache.TryGetValue(pl1.Archetype, out var g))
                {
                    var m = load.Mesh.Clone();
                    // Maps each material index of the model to a scene material id. An existing
                    // scene material with the same name and shader is reused instead of being
                    // added again.
                    var matMap = new int[load.R.Materials.Count];
                    for (var i = 0; i < matMap.Length; i++)
                    {
                        var src = load.R.Materials[i];
                        var dup = Scene.Materials.FirstOrDefault(x => x.Name == src.Name && x.Shader == src.Shader);
                        if (dup == null)
                        {
                            dup = src.Clone(); dup.Id = Scene.NextMaterialId++; Scene.Materials.Add(dup);
                        }
                        matMap[i] = dup.Id;
                    }
                    // Face material ids outside the model's range fall back to its first material,
                    // or to 0 when the model has none.
                    foreach (var f in m.Faces) f.MatId = f.MatId >= 0 && f.MatId < matMap.Length ? matMap[f.MatId]
                        : matMap.Length > 0 ? matMap[0] : 0;
                    cache[pl1.Archetype] = g = (m, Scene.NewInstanceKey());
                }
                var prop = Scene.Add(pl1.Archetype, g.Item1, IaW(pl1.Position), GtaObjectType.Prop);
                prop.Name = NextName(pl1.Archetype); prop.Folder = InteriorFolder;
                // Rotation is about Z only: the placement's yaw plus iaHeading.
                prop.Rotation = System.Numerics.Quaternion.CreateFromAxisAngle(System.Numerics.Vector3.UnitZ, pl1.Yaw + iaHeading);
                prop.InstanceKey = g.Item2;
                prop.Gta.GameArchetype = pl1.Archetype;
                prop.Gta.Role = pl1.Door ? GtaRole.Door : GtaRole.Furniture;
                prop.Gta.NoAutoCollision = true;  // doors swing free; the rest get collision after
                prop.Gta.PropCollision = GtaPropCollision.None;  // decided once, after the pass (PropCollisions())
                made++;
            }
        });
        // One pass afterwards decides which props get a collision.
        var coll = PropCollisions();
        // Contact shadows under the placed props, skipped when the condition
        // has no shadow.
        int shadows = iaCond.Shadow > 0.01f ? ContactShadows(pl, iaCond.Shadow) : 0;
        InteriorAiReport += $"; {made} game props ({pl.Count(p => p.Door)} doors, {coll} given a collision)"
            + (shadows > 0 ? $", {shadows} contact shadows, condition {iaCond.Name.ToLowerInvariant()}" : "")
            + (notFound > 0 ? $", {notFound} not found in the game files" : "");
        iaStatus = InteriorAiReport + ".";
    }
}
