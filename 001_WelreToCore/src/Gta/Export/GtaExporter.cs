/*
 * Turns a scene into a game resource folder of compiled files and places every file it writes in a
 * report. Export first sorts the visible objects into welded shell pieces, welded exterior pieces,
 * instanced props, game-archetype placements, lights and collision. It then builds a model and
 * archetype for each group, entities for each placement, collision split by room, an optional clip
 * dictionary, a ytyp and ymaps. Each file is queued as XML in a shared list, then compiled through
 * CodeWalker into a temporary folder, read back to check it, and written out. Files the previous
 * export wrote but this one no longer does are then deleted. ExportModelFile reuses the same
 * build, compile and verify steps for a single selection.
 */
using System.Numerics;
using CodeWalker.GameFiles;
using WelreTo.Core.Anim;
using WelreTo.Core.Gta.Anim;
using WelreTo.Core.Scenes;
using WelreTo.Core.Tools.Modular;

namespace WelreTo.Core.Gta.Export;

/// <summary>
/// Packages a <see cref="Scene"/> as a GTA V resource: models (.ydr/.yft), textures, collision (.ybn),
/// archetypes (.ytyp) and placements (.ymap), plus fxmanifest.lua.
///   resource/
///     fxmanifest.lua
///     stream/mlo/       -> interior models, collision, ytyp and the MLO ymap
///     stream/exterior/  -> exterior models, collision and the exterior ymap
/// </summary>
public static class GtaExporter
{
    /// <summary>
    /// Bits OR'd into an archetype's flags when UV clips are attached to it; the same value is used
    /// for object-set and timeline UV clips.
    /// </summary>
    public const uint UvAnimFlags = 525312u;
    /// <summary>
    /// Bits OR'd into an archetype's flags when a baked bone clip is attached to its skinned model.
    /// </summary>
    public const uint SkinAnimFlags = 1536u;

    /// <summary>Extra game files for the building; each entry is file name, content and an optional note.</summary>
    public static Func<GtaProjectSettings, IEnumerable<(string, byte[], string)>>? GameMapPatches;

    /// <summary>
    /// Every resource, model, archetype and entity-set name passes through here, so comparisons
    /// between names are always made on the sanitized form.
    /// </summary>
    public static string SafeName(string s) => TextureBank.SafeName(s);

    /// <summary>True if the object has a UV animation, set up on the object or keyed on the timeline.
    /// Such a model has to be instanced as a prop, not welded into the shell or the exterior.</summary>
    public static bool HasUvAnim(SceneObject o, Scene? scene)
    {
        // The object-level setting counts on its own; the timeline only matters when the scene has
        // an animation track for this object.
        if (o.Gta.Anim is { Kind: not UvAnimKind.None })
            return true;
        var t = scene?.Anim?.Track(o.Id);
        // A track counts as UV-animated when any channel in Ch.Uv is keyed on it.
        return t != null && Ch.Uv.Any(t.Has);
    }

    /// <summary>Decides where an object ends up when its role is <see cref="GtaRole.Auto"/>.</summary>
    public static GtaRole ResolveRole(SceneObject o, MloLayout? layout, float gap, Scene? scene = null)
    {
        // Room objects always belong to the shell, whatever role is set on them, and this check
        // comes before the explicit role.
        if (o.GtaType == GtaObjectType.MloRoom)
            return GtaRole.Shell;
        // An explicit role wins over every rule below, including the UV-animation rule.
        if (o.Gta.Role != GtaRole.Auto)
            return o.Gta.Role;
        // Without a layout of at least one room beyond index 0 there is no interior, so everything
        // not yet decided goes to the exterior.
        if (HasUvAnim(o, scene))
            return GtaRole.Prop;                            // a UV-animated object must be instanced
        if (layout is not { Rooms.Count: > 1 })
            return GtaRole.Exterior;

        // The decision uses the centre of the world bounds: RoomAt returns 0 when that point lies
        // in no room.
        var (a, b) = o.WorldBounds();
        var c = (a + b) * 0.5f;
        int room = layout.RoomAt(c);
        if (room != 0)
        {
            // Inside a room it is a prop, unless it fills most of the room (then it is part of the
            // building, or of the exterior when it reaches outside the MLO).
            var r = layout.Rooms[room];
            // Example: room 10 x 10 x 3 m, object 7 x 7 x 0.2 m; both X and Y exceed 6, so it
            // counts as filling the room. A 2 x 7 x 2.8 m wall also counts, since its height
            // exceeds 2.4 and Y exceeds 6.
            var size = r.Max - r.Min;
            var span = b - a;
            bool pokesOut = span.X > size.X * 0.6f && span.Y > size.Y * 0.6f ||
                            (span.Z > size.Z * 0.8f && (span.X > size.X * 0.6f || span.Y > size.Y * 0.6f));
            // Both corners must lie in the Rooms[0] box grown by gap; that box is what InsideMlo
            // also treats as the whole MLO's extent.
            bool inside = Inside(a, layout.Rooms[0].Min - new Vector3(gap), layout.Rooms[0].Max + new Vector3(gap)) &&
                          Inside(b, layout.Rooms[0].Min - new Vector3(gap), layout.Rooms[0].Max + new Vector3(gap));
            return pokesOut ? (inside ? GtaRole.Shell : GtaRole.Exterior) : GtaRole.Prop;
        }
        // Outside every room: part of the building when within the MLO bounds, otherwise exterior.
        return InsideMlo(layout, c, gap) ? GtaRole.Shell : GtaRole.Exterior;
    }

    /// <summary>
    /// Returns the report in every case: failures are added to rep.Errors rather than thrown, and
    /// the temporary folder is removed in the finally block.
    /// </summary>
    public static ExportReport Export(Scene scene, string outputFolder,
        Func<string, RgbaImage?> imageLoader, IEnumerable<string>? textureFolders = null,
        Action<string>? progress = null)
    {
        var rep = new ExportReport();
        // Skin sources and bone clips are keyed by object Id, which is how they are matched to
        // prop models after the scene has been cloned and baked.
        var skins = new Dictionary<int, SkinExport.Source>();                           // captured before the modifiers are baked
        var anims = new Dictionary<int, YcdClip>();                                     // object -> baked bone clip
        // Skinning and bone animation are read before modifiers are baked, because baking replaces
        // the deforming setup with plain geometry.
        if (scene.Objects.Any(o => o.Modifiers?.Count > 0))
        {
            try
            {
                // A failure here only drops the bone clips; the export continues and skins are
                // still taken below.
                foreach (var (id, clip) in AnimGta.SkinnedClips(scene)) anims[id] = clip;
            }
            catch (Exception ex) { rep.Warnings.Add("Bone animation not exported: " + ex.Message); }
            // From here on Export works with the clone, and BakeModifiers runs only on the clone's
            // objects.
            scene = scene.Clone();
            skins = SkinExport.Take(scene, rep.Warnings);
            foreach (var o in scene.Objects) o.BakeModifiers();
        }
        var st = scene.Gta ?? new GtaProjectSettings();
        var name = SafeName(st.ResourceName);
        // This return happens before the temporary folder is created, so nothing needs cleaning
        // up.
        if (string.IsNullOrWhiteSpace(outputFolder)) { rep.Errors.Add("Choose an output folder."); return rep; }

        string resRoot = Path.Combine(outputFolder, name);
        string mloDir = Path.Combine(resRoot, "stream", "mlo");
        string extDir = Path.Combine(resRoot, "stream", "exterior");
        string xmlRoot = Path.Combine(outputFolder, name + "_xml");
        // A fresh GUID folder per run keeps texture files of concurrent or earlier exports apart;
        // it is deleted in the finally block.
        string tmp = Path.Combine(Path.GetTempPath(), "welreto_export_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tmp);
        rep.ResourceFolder = resRoot;

        var bank = new TextureBank { ImageLoader = imageLoader, MaxSize = st.MaxTextureSize };
        if (textureFolders != null) bank.SearchFolders.AddRange(textureFolders);

        try
        {
            progress?.Invoke("Rooms and portals");
            // Instances are synced before the object list is taken, so linked copies are exported
            // in their current state.
            scene.SyncInstances();
            // Hidden objects are kept when they are hidden by an entity set or are LOD meshes,
            // since both are still exported. Faceless objects are kept only for the listed
            // structural types, which carry no geometry of their own.
            var all = scene.Objects.Where(o =>
                (!o.Hidden || o.HiddenBySet || o.Gta.LodLevel > 0) && o.Gta.Role != GtaRole.Ignore &&
                (o.Mesh.Faces.Count > 0 || o.GtaType is GtaObjectType.Portal or GtaObjectType.CollisionGroup or GtaObjectType.Light or GtaObjectType.Model)).ToList();
            // Counts the complement of the hidden test above, so the message reports only objects
            // left out for being hidden.
            int hidden = scene.Objects.Count(o => o.Hidden && !o.HiddenBySet && o.Gta.LodLevel == 0);
            if (hidden > 0) rep.Info.Add($"{hidden} hidden object(s) skipped.");
            // Portals, containers, collision groups and lights alone give the game nothing to
            // draw, so at least one other object is required.
            if (all.Count(o => o.GtaType is not (GtaObjectType.Container or GtaObjectType.Portal or GtaObjectType.CollisionGroup or GtaObjectType.Light)) == 0)
            { rep.Errors.Add("Nothing to export: the scene has no visible geometry."); return rep; }

            // ------ layout: rooms & portals ------
            var layout = MloLayout.Build(scene, st);
            // Index 0 of Rooms is not a real room (RoomAt returns 0 for "no room"), so an MLO
            // needs more than one entry.
            bool isMlo = layout.Rooms.Count > 1;
            rep.Layout = isMlo ? layout : null;
            rep.Warnings.AddRange(layout.Warnings);

            // Heading is in degrees about the up axis. Example: 90 turns scene +X into world +Y,
            // so P maps (1,0,0) to GtaOrigin + (0,1,0).
            var heading = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, st.Heading * MathF.PI / 180f);
            // Only exterior placements and exterior collision go through P; MLO contents stay in
            // scene coordinates because the MLO ymap places the whole interior at GtaOrigin with
            // the heading.
            Vector3 P(Vector3 p) => scene.GtaOrigin + Vector3.Transform(p, heading);     // scene coords -> game world coords

            var shellObjs = new List<SceneObject>();
            var extObjs = new List<SceneObject>();
            var collisionObjs = new List<SceneObject>();
            var props = new Dictionary<string, PropModel>();
            // Names of the resource-level files; a prop archetype that would collide with one gets
            // a "_2" suffix below.
            var reserved = new HashSet<string>
            { name, name + "_shell", name + "_ext", name + "_ext_col", name + "_milo_", name + "_exterior" };
            var propMeshes = new Dictionary<string, PolyMeshRef>();                       // archetype -> mesh identity, to detect silent mismatches
            var propBySource = new Dictionary<string, PropModel>();                      // InstanceKey -> model, for linked instances
            var byObj = all.ToHashSet();
            var children = new Dictionary<SceneObject, List<SceneObject>>();             // top-level model -> the objects that ride in it
            var roles = new Dictionary<SceneObject, GtaRole>();                          // role of each top-level model
            // Walks up through parents that are exported Drawables, Models or collision groups.
            // The walk stops at the first other parent and after 64 steps, so a cyclic parent
            // chain cannot loop forever.
            SceneObject PropRoot(SceneObject n)                                          // the top-level object for any child under it
            {
                var top = n;
                var up = scene.Parent(n);
                int guard = 0;
                // The pattern binds before &&, so the type test covers all three kinds and the
                // guard is checked separately.
                while (up != null && byObj.Contains(up) && up.GtaType is GtaObjectType.Drawable or GtaObjectType.Model or GtaObjectType.CollisionGroup && guard++ < 64)
                { top = up; up = scene.Parent(up); }
                return top;
            }
            // Order of tests: skinned geometry with an Auto, Shell or Exterior role is forced to
            // Prop. Other non-Model objects go through ResolveRole. A Model keeps its explicit
            // role, and an Auto Model becomes Prop.
            GtaRole RoleOf(SceneObject n)
                => skins.ContainsKey(n.Id) && n.Gta.Role is GtaRole.Auto or GtaRole.Shell or GtaRole.Exterior ? GtaRole.Prop // boned geometry has to be instanced as its own model
                 : n.GtaType != GtaObjectType.Model ? ResolveRole(n, layout, st.PortalMaxGap, scene)
                 : n.Gta.Role != GtaRole.Auto ? n.Gta.Role
                 : GtaRole.Prop;
            // Tests the light's position, not its bounds, against the grown MLO box.
            bool Linger(SceneObject l) => InsideMlo(layout, l.Position, st.PortalMaxGap);

            // First pass: finds each object's top-level Drawable or Model and decides that root's
            // role once, caching it in roles.
            foreach (var o in all)
            {
                if (o.GtaType is GtaObjectType.MloRoom or GtaObjectType.Container or GtaObjectType.CollisionGroup) continue;
                var root = PropRoot(o);
                // Top-level objects and objects under a container or other non-model root are
                // handled as standalone objects in the second pass.
                if (root == o || root.GtaType is not (GtaObjectType.Drawable or GtaObjectType.Model)) continue;
                if (!roles.TryGetValue(root, out var rootRole)) roles[root] = rootRole = RoleOf(root);
                // A prop takes all its children along; a welded model only its meshes.
                if (rootRole is GtaRole.Prop or GtaRole.Door || o.GtaType == GtaObjectType.Drawable)
                {
                    if (!children.TryGetValue(root, out var list)) children[root] = list = [];
                    list.Add(o);
                }
            }
            // Objects listed here are emitted as part of their root, never on their own.
            var riders = children.Values.SelectMany(l => l).ToHashSet();
            var lights = new List<SceneObject>();
            var gameProps = new List<SceneObject>();                                     // placed entities of the game's own archetypes

            // Second pass: routes each object to exactly one destination list or skips it.
            foreach (var o in all)
            {
                if (o.GtaType is GtaObjectType.Portal or GtaObjectType.CollisionGroup) continue; // structure, not meshes
                if (o.GtaType == GtaObjectType.Light)
                {
                    // A light goes to the free list unless its root is a prop or door; those
                    // lights are added to the prop model later.
                    if (!riders.Contains(o) || !(roles.TryGetValue(PropRoot(o), out var lr) && lr is GtaRole.Prop or GtaRole.Door)) lights.Add(o);
                    continue;
                }
                if (o.GtaType == GtaObjectType.Collision) { if (!riders.Contains(o)) collisionObjs.Add(o); continue; }
                // LOD meshes are only used through their parent's children list, as LOD levels.
                if (o.GtaType == GtaObjectType.Drawable && o.Gta.LodLevel > 0) continue;
                if (o.GtaType == GtaObjectType.Model && !children.ContainsKey(o)) continue; // an empty model: the engine refuses a model with no geometry or children
                if (riders.Contains(o))
                {
                    // A rider of a welded root follows that root's role: to the shell when there
                    // is an MLO, otherwise to the exterior.
                    var rr = roles[PropRoot(o)];
                    if (rr is GtaRole.Prop or GtaRole.Door) continue;                     // emitted with its prop
                    if (rr == GtaRole.Shell && isMlo) shellObjs.Add(o); else extObjs.Add(o);
                    continue;
                }
                // Objects bound to a game archetype become placements of that archetype and export
                // no geometry of their own.
                if (!string.IsNullOrWhiteSpace(o.Gta.GameArchetype) && o.GtaType is GtaObjectType.Drawable or GtaObjectType.Model)
                { gameProps.Add(o); continue; }
                var role = roles.TryGetValue(o, out var known) ? known : RoleOf(o);
                // A welded Model is skipped because its Drawable children were already routed as
                // riders.
                if (o.GtaType == GtaObjectType.Model && role is not (GtaRole.Prop or GtaRole.Door)) continue;
                switch (role)
                {
                    case GtaRole.Shell:
                        if (isMlo) shellObjs.Add(o); else extObjs.Add(o); break;     // shell needs rooms
                    case GtaRole.Exterior: extObjs.Add(o); break;
                    case GtaRole.Prop:
                    case GtaRole.Door:
                        // Linked instances sharing an InstanceKey reuse the model of the first one
                        // seen, whatever their names.
                        if (o.InstanceKey != null && propBySource.TryGetValue(o.InstanceKey, out var shared))
                        {
                            shared.Instances.Add(o);
                            if (Vector3.Distance(o.Scale, shared.First.Scale) > 1e-3f)
                                rep.Warnings.Add($"Instance '{o.Name}' has a different scale from '{shared.First.Name}'; GTA entities can't scale, the first object's scale is used.");
                            break;
                        }
                        bool named = !string.IsNullOrWhiteSpace(o.Gta.ModelName);
                        var mname = SafeName(named ? o.Gta.ModelName! : o.Name);
                        // An explicit ModelName is dropped when it equals the sanitized name of
                        // another unnamed object, with or without the resource prefix.
                        if (named && all.Any(x => x != o && string.IsNullOrWhiteSpace(x.Gta.ModelName) && (SafeName(x.Name) == mname || name + "_" + SafeName(x.Name) == mname)))
                            named = false;                                               // two groups named alike would merge into one model by accident
                        // Example: resource "house", object "chair" gives "house_chair"; a name
                        // already starting with "house_" is left alone.
                        if (!named && !mname.StartsWith(name + "_")) mname = name + "_" + mname;
                        bool optIn = named;
                        // For automatic names, a different mesh under the same name gets "_2"
                        // appended until the name is free, e.g. "house_chair_2". Explicitly named
                        // models may share a name across meshes, which makes them one archetype.
                        while (reserved.Contains(mname) || (!optIn && propMeshes.TryGetValue(mname, out var prev) && prev.Mesh != o.Mesh))
                            mname += "_2";                                               // never fuse two different meshes into one archetype by accident
                        // Only the first mesh seen under a name is recorded, so later comparisons
                        // are always against that one.
                        propMeshes.TryAdd(mname, new PolyMeshRef(o.Mesh));

                        if (!props.TryGetValue(mname, out var pm))
                            props[mname] = pm = new PropModel { Name = mname, First = o, Door = role == GtaRole.Door };
                        pm.Instances.Add(o);
                        // Registers the model under the instance key so later linked copies land
                        // in the branch above.
                        if (o.InstanceKey != null) propBySource.TryAdd(o.InstanceKey, pm);
                        if (Vector3.Distance(o.Scale, pm.First.Scale) > 1e-3f)
                            rep.Warnings.Add($"'{o.Name}' shares the model '{mname}' but has a different scale; the first object's scale is used.");
                        break;
                    default:
                        break;
                }
            }
            // The lists below collect the results of every stage. files holds each queued output:
            // target folder, base name, XML, extension and the textures the compiler needs.
            var arch = new List<ArchetypeDef>();
            var ents = new List<EntityDef>();              // MLO entities
            var portalEnts = new List<EntityDef>();        // MLO entities that belong to an entity set
            var extEnts = new List<EntityDef>();           // all exterior entities
            var files = new List<(string Dir, string BaseName, string Xml, string Kind, List<ExportTexture>? Tex)>();
            var uvClips = new List<UvClip>();                                            // UV animations set up on objects
            var timelineClips = new List<YcdClip>();                                     // UV clips baked from the timeline keys
            var boneClips = new List<YcdClip>();                                         // skeletal clips
            string? yfdDir = null;                                                       // where the .ycd goes

            // ------ the MLO shell ------
            if (isMlo)
            {
                progress?.Invoke("Shell");
                if (shellObjs.Count == 0) rep.Errors.Add("The MLO has rooms but no shell geometry.");
                // Parts are named house_shell, house_shell_2 and so on. si is incremented before
                // the empty check, so si == 2 always means the first part.
                int si = 1;
                // SplitByVerts keeps each shell part under the vertex budget.
                foreach (var part in SplitByVerts(shellObjs, st.MaxVertsPerModel, rep))
                {
                    var sname = si == 1 ? name + "_shell" : $"{name}_shell_{si}";
                    si++;
                    // Shell geometry is built from world matrices directly, so its entity sits at
                    // the MLO origin with no rotation.
                    var m = GtaModel.Build(sname, scene, part.Select(o => (o, o.World)));
                    if (m.IsEmpty) continue;
                    // Lights inside the MLO are laid into the first shell part.
                    if (si == 2) foreach (var l in lights.Where(Linger).ToList()) { m.Lights.Add(ModelLight.From(l, Matrix4x4.Identity)); lights.Remove(l); }
                    // AutoLod raises the distance to at least 150 m for shells; PivotShift then
                    // adds the model's distance from the origin.
                    m.LodDist = AutoLod(m, 150f);
                    PivotShift(m);
                    WriteModel(m, mloDir, files, bank, st, arch, rep);
                    ents.Add(new EntityDef { Archetype = sname, Flags = 0,
                        Guid = MetaXml.Jenkins(sname + "_e"), Position = Vector3.Zero,
                        LodDist = m.LodDist, Min = m.Min, Max = m.Max });
                }
            }

            // ------ game props: entities of the game's own archetypes ------
            var doorEntities = new HashSet<EntityDef>();
            foreach (var o in gameProps)
            {
                // Trim runs before SafeName, so surrounding spaces in the archetype setting do not
                // change the hashed name.
                var gameArch = SafeName(o.Gta.GameArchetype.Trim());
                var boxes = new List<(Vector3 Min, Vector3 Max)>();
                if (o.Mesh.Faces.Count > 0) boxes.Add(o.WorldBounds());
                if (children.TryGetValue(o, out var kids))
                    boxes.AddRange(kids.Where(k => k.GtaType == GtaObjectType.Drawable && k.Gta.LodLevel == 0 && k.Mesh.Faces.Count > 0)
                                       .Select(k => k.WorldBounds()));
                // With no geometry at all, a 0.5 m cube around the position stands in for the
                // extent.
                if (boxes.Count == 0) boxes.Add((o.Position - new Vector3(0.25f), o.Position + new Vector3(0.25f)));
                var bmin = boxes.Select(bx => bx.Min).Aggregate((x, y) => Vector3.Min(x, y));
                var bmax = boxes.Select(bx => bx.Max).Aggregate((x, y) => Vector3.Max(x, y));
                var ge = new EntityDef
                {
                    Archetype = gameArch,
                    Flags = o.Gta.EntityFlags != 0 ? o.Gta.EntityFlags : 1572872u,
                    Guid = MetaXml.Jenkins($"{name}_{o.Id}_{gameArch}"),
                    LodDist = o.Gta.LodDist > 0 ? o.Gta.LodDist : MathF.Max(40f, Vector3.Distance(bmin, bmax) * 25f),
                };
                // Placement inside the MLO is decided by the centre of the combined box, not by
                // the object's position.
                if (isMlo && InsideMlo(layout, (bmin + bmax) * 0.5f, st.PortalMaxGap))
                {
                    ge.Position = o.Position; ge.Rotation = o.Rotation;
                    ge.Min = bmin; ge.Max = bmax;
                    // Entity-set members go to portalEnts with their own room, at least 1, so they
                    // never land in room index 0.
                    if (!string.IsNullOrWhiteSpace(o.Gta.EntitySet)) { ge.EntitySet = SafeName(o.Gta.EntitySet.Trim()); ge.Room = Math.Max(1, layout.RoomForCollision((ge.Min + ge.Max) * .5f)); portalEnts.Add(ge); }
                    else ents.Add(ge);
                }
                else
                {
                    // Outside the MLO the box is re-fitted around the eight transformed corners,
                    // because the heading rotates it.
                    ge.Position = P(o.Position); ge.Rotation = heading * o.Rotation;
                    (ge.Min, ge.Max) = WorldBox(bmin, bmax, P);
                    extEnts.Add(ge);
                }
                // Door placements are remembered so the room pass can attach them to a portal.
                if (o.Gta.Role == GtaRole.Door) doorEntities.Add(ge);
            }
            if (gameProps.Count > 0)
                rep.Info.Add($"{gameProps.Count} game prop(s) placed as entities of the game's own models (nothing of the game is copied).");

            // ------ props: one model per archetype, one entity per instance ------
            progress?.Invoke("Props");
            foreach (var pm in props.Values)
            {
                skins.TryGetValue(pm.First.Id, out var skin);
                // A single, unrotated placement keeps the mesh where it was modelled; skins keep the pivot -- the bones are in it.
                bool onOrigin = st.SharedPivot && !pm.Door && !pm.First.Gta.Fragment && pm.Instances.Count == 1 && skin == null;
                // Off the origin, the first object keeps only its scale, because entities cannot
                // scale; its position and rotation become the entity's.
                var part = onOrigin ? pm.First.World : Matrix4x4.CreateScale(pm.First.Scale);  // entities can't scale, so the scale is baked
                // toParent removes the first object's rotation and position but not its scale, so
                // children keep their size relative to it.
                Matrix4x4.Invert(Matrix4x4.CreateFromQuaternion(pm.First.Rotation) * Matrix4x4.CreateTranslation(pm.First.Position), out var toParent);
                if (onOrigin) toParent = Matrix4x4.Identity;
                var parts = children.TryGetValue(pm.First, out var ch) ? ch : new List<SceneObject>();
                var entries = new List<(SceneObject, Matrix4x4)> { (pm.First, part) };
                // A skinned model takes only its own mesh; children are left out, with a warning
                // if any would have been geometry.
                if (skin == null)
                    entries.AddRange(parts.Where(c => c.GtaType == GtaObjectType.Drawable && c.Gta.LodLevel == 0)
                                          .Select(c => (c, c.World * toParent)));
                else if (parts.Any(c => c.GtaType == GtaObjectType.Drawable && c.Gta.LodLevel == 0))
                    rep.Warnings.Add(pm.Name + ": child meshes of a skinned object are not exported (attach them to it first).");
                pm.Model = GtaModel.Build(pm.Name, scene, entries);
                // An empty prop writes no file, archetype or entities.
                if (pm.Model.IsEmpty) continue;                                          // a model with no geometry is refused by the engine
                // Hand-made LOD levels from the children.
                var ring = new List<List<(SceneObject, Matrix4x4)>>();
                // Children with LodLevel 1 to 3 become the hand-made LOD lists, in level order.
                for (int lv = 1; lv <= 3; lv++)
                    ring.Add(parts.Where(c => c.GtaType == GtaObjectType.Drawable && c.Gta.LodLevel == lv)
                                  .Select(c => (c, c.World * toParent)).ToList());
                // An explicit LodDist on the first object wins over the automatic minimum of 100
                // m.
                pm.Model.LodDist = pm.First.Gta.LodDist > 0 ? pm.First.Gta.LodDist : AutoLod(pm.Model, 100f);
                BuildLods(pm.Model, scene, entries, ring, pm.First.Gta, rep);
                if (skin != null)
                {
                    // The skin is made with the same part matrix as the geometry, so bones and
                    // vertices share one space.
                    pm.Model.Skin = SkinExport.Make(scene, pm.First, skin, part, pm.Name);
                    pm.Model.Skin.Assign(pm.Model);
                    rep.Info.Add($"{pm.Name}: skinned, {pm.Model.Skin.Bones.Count - 1} bone(s) + root, bind pose.");
                }
                // PivotShift only matters for onOrigin props, whose mesh can lie far from the
                // model origin.
                if (onOrigin) PivotShift(pm.Model);
                foreach (var l in parts.Where(c => c.GtaType == GtaObjectType.Light))     // lights ride along inside the model
                    pm.Model.Lights.Add(ModelLight.From(l, toParent));
                // The material index is clamped into the known collision materials, so
                // out-of-range settings never reach the bounds file.
                int mat = Math.Clamp(pm.First.Gta.CollisionMaterial, 0, CollisionMaterials.Names.Length - 1);
                var childCol = parts.Where(c => c.GtaType == GtaObjectType.Collision).ToList();
                if (childCol.Count > 0)                                                  // explicit collision children take priority over the mode
                {
                    var cm = new CollisionMesh();
                    foreach (var c in childCol) cm.AddCollisionObject(c, c.World * toParent, 0);
                    pm.Model.EmbeddedCollision = cm;
                }
                else
                    pm.Model.EmbeddedCollision = pm.First.Gta.PropCollision switch
                    {
                        GtaPropCollision.Box => CollisionMesh.Box(pm.Model.Min, pm.Model.Max, mat),
                        GtaPropCollision.Mesh => MeshCollision(pm.First, part, mat),
                        _ => null,
                    };
                bool inAnyMlo = false;
                foreach (var src in pm.Instances)                                        // one entity per instance
                {
                    // For a pivoted model the entity's box centre is the model centre rotated and
                    // moved by the instance (scale is ignored here). For onOrigin it is already a
                    // world point.
                    var center = onOrigin ? (pm.Model.Min + pm.Model.Max) * 0.5f
                        : src.Position + Vector3.Transform((pm.Model.Min + pm.Model.Max) * 0.5f, src.Rotation);
                    // Each instance is tested on its own, so one archetype may have entities both
                    // inside and outside the MLO.
                    bool roomie = isMlo && InsideMlo(layout, center, st.PortalMaxGap);
                    // If any instance is inside, the model files go to the MLO folder.
                    inAnyMlo |= roomie;
                    var e = new EntityDef
                    {
                        Archetype = pm.Name, Flags = src.Gta.EntityFlags != 0 ? src.Gta.EntityFlags : 1572872u,
                        Guid = MetaXml.Jenkins($"{name}_{src.Id}_{src.Name}"), LodDist = pm.Model.LodDist,
                    };
                    var epos = onOrigin ? Vector3.Zero : src.Position;
                    var erot = onOrigin ? Quaternion.Identity : src.Rotation;
                    if (roomie)
                    {
                        e.Position = epos; e.Rotation = erot;
                        (e.Min, e.Max) = src.WorldBounds();
                        if (!string.IsNullOrWhiteSpace(src.Gta.EntitySet)) { e.EntitySet = SafeName(src.Gta.EntitySet.Trim()); e.Room = Math.Max(1, layout.RoomForCollision((e.Min + e.Max) * .5f)); portalEnts.Add(e); }
                        else ents.Add(e);
                    }
                    else
                    {
                        e.Position = P(epos); e.Rotation = heading * erot;
                        var (p0, p1) = src.WorldBounds();
                        var (mn, mx) = WorldBox(p0, p1, P); e.Min = mn; e.Max = mx;
                        extEnts.Add(e);
                    }
                }
                // Fragments need a physics part, which a skinned model does not get here, so
                // skinned fragments fall back to a .ydr.
                if (pm.First.Gta.Fragment && pm.Model.Skin != null)
                    rep.Warnings.Add(pm.Name + ": a skinned model is exported as a drawable (.ydr), not a fragment.");
                if (pm.First.Gta.Fragment && pm.Model.Skin == null)
                    WriteFragment(pm.Model, pm.First, inAnyMlo ? mloDir : extDir, files, bank, st, arch, rep);
                else
                    WriteModel(pm.Model, inAnyMlo ? mloDir : extDir, files, bank, st, arch, rep);
                // Only skinned models take their baked bone clip; a clip for an object without a
                // skin is not used.
                if (pm.Model.Skin != null && anims.TryGetValue(pm.First.Id, out var clip))
                {
                    clip.Name = pm.Name.ToLowerInvariant();
                    clip.Hash = MetaXml.Jenkins(clip.Name);
                    boneClips.Add(clip);
                    // arch.Last picks the archetype that WriteModel or WriteFragment just appended
                    // for this model.
                    var a = arch.Last(x => x.Name == pm.Name);
                    a.Flags |= SkinAnimFlags; a.ClipDictionary = $"{name}_anims";
                    // The first MLO-placed animated model pins the clip dictionary to the MLO
                    // folder; otherwise the first choice is kept and defaults to the exterior
                    // folder.
                    yfdDir = inAnyMlo ? mloDir : yfdDir ?? extDir;
                    rep.Info.Add($"{pm.Name}: bone animation, {clip.Frames} frames at 30 fps ({clip.Tracks.Count} tracks).");
                }
                // Materials animated by the object's timeline track.
                var tr = scene.Anim?.Track(pm.First.Id);
                if (tr != null && Ch.Uv.Any(tr.Has))
                {
                    // Materials are counted distinct by Id in part order; that index mi is what
                    // the UV clip is bound to.
                    var mats = pm.Model.Parts.Select(p => p.Material).DistinctBy(m => m.Id).ToList();
                    int mix = 0;
                    for (int mi = 0; mi < mats.Count; mi++)
                    {
                        var def = ShaderDb.FromPreset(mats[mi].Shader)?.Item1;
                        // A shader qualifies only if its preset defines the globalAnimUV0
                        // parameter.
                        if (def == null || !def.Params.Any(p => p.Name == "globalAnimUV0"))
                        { rep.Warnings.Add(pm.Name + ": shader '" + mats[mi].Shader + "' cannot animate UVs."); continue; }
                        var uv = AnimGta.UvClipFor(scene, pm.First, pm.Name, mi);
                        if (uv != null) { timelineClips.Add(uv); mix++; }
                    }
                    if (mix > 0)
                    {
                        var a = arch.Last(x => x.Name == pm.Name);
                        a.Flags |= UvAnimFlags;
                        a.ClipDictionary = $"{name}_anims";
                        yfdDir = inAnyMlo ? mloDir : yfdDir ?? extDir;
                    }
                }
                // A UV animation set up on the object, unless the timeline already produced its clips.
                var gta = pm.First.Gta.Anim;
                // This check looks for timeline clip names beginning with the model name plus
                // "_uv_"; if any exist, the object-level setting is not used for this model.
                if (gta is { Kind: not UvAnimKind.None } && !timelineClips.Any(k => k.Name.StartsWith(pm.Name + "_uv_")))
                {
                    var mats = pm.Model.Parts.Select(p => p.Material).DistinctBy(m => m.Id).ToList();
                    int mix = 0;
                    for (int mi = 0; mi < mats.Count; mi++)
                    {
                        var mtl = mats[mi];
                        // A MaterialId of 0 or more limits the animation to that one material; a
                        // negative value animates every material that qualifies.
                        if (gta.MaterialId >= 0 && mtl.Id != gta.MaterialId) continue;
                        var def = ShaderDb.FromPreset(mtl.Shader)?.Item1;
                        if (def == null || !def.Params.Any(p => p.Name == "globalAnimUV0"))
                        { rep.Warnings.Add($"{pm.Name}: shader '{mtl.Shader}' of material '{mtl.Name}' cannot animate UVs (use default, spec, normal, emissive or a decal shader)."); continue; }
                        // mi still counts every material, including skipped ones, so the clip
                        // index matches the model's material order.
                        uvClips.Add(new UvClip(pm.Name, mi, gta)); mix++;
                    }
                    if (mix > 0)
                    {
                        var a = arch.Last(x => x.Name == pm.Name);
                        a.Flags |= UvAnimFlags;
                        a.ClipDictionary = $"{name}_anims";                          // one shared ycd for the whole resource
                        yfdDir = inAnyMlo ? mloDir : yfdDir ?? extDir;
                    }
                }
            }

            // ------ exterior geometry ------
            if (extObjs.Count > 0)
            {
                progress?.Invoke("Exterior");
                int bi = 1;
                foreach (var part in SplitByVerts(extObjs, st.MaxVertsPerModel, rep))
                {
                    // Blocks are named house_ext, house_ext_2 and so on, mirroring the shell
                    // parts.
                    string bname = bi == 1 ? name + "_ext" : $"{name}_ext_{bi}";
                    bi++;
                    // The block's box starts inverted so the first Min and Max calls replace it.
                    var a0 = new Vector3(float.MaxValue); var a1 = new Vector3(float.MinValue);
                    foreach (var o in part) { var (mnO, mxO) = o.WorldBounds(); a0 = Vector3.Min(a0, mnO); a1 = Vector3.Max(a1, mxO); }
                    // The block's own pivot: the centre of its footprint, at its bottom.
                    var pivot = st.SharedPivot ? Vector3.Zero : new Vector3((a0.X + a1.X) * 0.5f, (a0.Y + a1.Y) * 0.5f, a0.Z);
                    // Vertices are moved by the pivot so they end up relative to the entity placed
                    // at P(pivot).
                    var m = GtaModel.Build(bname, scene, part.Select(o => (o, o.World * Matrix4x4.CreateTranslation(-pivot))));
                    if (m.IsEmpty) continue;
                    // All remaining free lights, including those the shell did not take, go into
                    // the first exterior block, shifted by the same pivot.
                    if (bi == 2) { foreach (var l in lights) m.Lights.Add(ModelLight.From(l, Matrix4x4.CreateTranslation(-pivot))); lights.Clear(); }
                    // Exterior blocks get at least 500 m of draw distance.
                    m.LodDist = AutoLod(m, 500f);
                    if (st.ExteriorLods)
                        BuildLods(m, scene, part.Select(o => (o, o.World * Matrix4x4.CreateTranslation(-pivot))).ToList(), null, new GtaInfo(), rep);
                    WriteModel(m, extDir, files, bank, st, arch, rep);
                    var ent = new EntityDef { Archetype = bname, Flags = 32u,
                        Guid = MetaXml.Jenkins(bname + "_e"), Position = P(pivot), Rotation = heading, LodDist = m.LodDist };
                    (ent.Min, ent.Max) = WorldBox(a0, a1, P);
                    extEnts.Add(ent);                    // the entity needs an extent too, or the game never draws it
                }
            }

            // ------ collision: triangles inside rooms -> MLO, everything else -> exterior ------
            {
            progress?.Invoke("Collision");
            var colMloMesh = new CollisionMesh();
            var colExtMesh = new CollisionMesh();
            // Exterior triangles are turned and moved into world space by this matrix; MLO
            // triangles stay in MLO space.
            var place = Matrix4x4.CreateFromQuaternion(heading) * Matrix4x4.CreateTranslation(scene.GtaOrigin);

            void AddColGroup(SceneObject o, bool mayBeInterior)
            {
                // The collision material is clamped into the known range, like the prop material
                // above.
                int type = Math.Clamp(o.Gta.CollisionMaterial, 0, CollisionMaterials.Names.Length - 1);
                // A negative override means none; a positive one is capped at 31, as the computed
                // room is below.
                int forced = Math.Min(31, o.Gta.RoomIdOverride);
                // Only Collision objects carry per-object flags; geometry used as automatic
                // collision gets 0.
                uint flags = o.GtaType == GtaObjectType.Collision ? CollisionFlags.Resolve(o) : 0;
                CollisionMesh.ForEachTriangle(o, o.World, (a, b, c) =>
                {
                    // Each triangle is assigned by its centroid. Room 0, or any triangle of an
                    // exterior object, goes to the world-space exterior mesh.
                    int room = isMlo && mayBeInterior ? layout.RoomForCollision((a + b + c) / 3f) : 0;
                    if (room > 0) colMloMesh.AddTriangle(a, b, c, type, forced >= 0 ? forced : Math.Min(31, room), flags);
                    else colExtMesh.AddTriangle(Vector3.Transform(a, place), Vector3.Transform(b, place), Vector3.Transform(c, place), type, 0, flags);
                });
            }
            // Collision objects come first and may land in either mesh.
            foreach (var o in collisionObjs) AddColGroup(o, true);
            // Automatic collision comes from welded geometry only: exterior objects never go to
            // the MLO mesh, and objects marked NoAutoCollision are left out.
            if (st.AutoCollision)
            {
                foreach (var o in shellObjs.Where(o => !o.Gta.NoAutoCollision)) AddColGroup(o, true);
                foreach (var o in extObjs.Where(o => !o.Gta.NoAutoCollision)) AddColGroup(o, false);
                rep.Info.Add(collisionObjs.Count > 0 ? $"Collision: automatic from the geometry + {collisionObjs.Count} Collision object(s)."
                                                     : "Collision generated from the geometry (mark decor 'No auto collision' in Object properties to leave it out).");
            }
            // Without an MLO every room lookup returns 0, so this mesh only fills when there is
            // one.
            if (!colMloMesh.IsEmpty)
            { files.Add((mloDir, name, CwXml.BoundsFile(colMloMesh), "ybn", null));
              if (isMlo) files.Add((mloDir, "_manifest", MetaXml.ManifestYmf(name, name + "_milo_", [name]), "ymf", null));
              rep.CollisionTriangles += colMloMesh.TriangleCount; }
            else if (isMlo) rep.Warnings.Add("The MLO has no collision.");
            if (!colExtMesh.IsEmpty)
            { files.Add((extDir, name + "_ext_col", CwXml.BoundsFile(colExtMesh), "ybn", null)); rep.CollisionTriangles += colExtMesh.TriangleCount; }
            }

            // ------ rooms: every MLO entity goes into a room; doors are attached to the nearest portal ------
            if (isMlo)
            {
                // Entities are referenced by their index in ents, so the list must not be
                // reordered after this pass.
                for (int i = 0; i < ents.Count; i++)
                {
                    var e = ents[i];
                    var center = (e.Min + e.Max) * 0.5f;
                    int room;
                    // Shell parts are told apart by their archetype prefix. Other entities take
                    // the room that holds their box centre.
                    if (!e.Archetype.StartsWith(name + "_shell")) room = layout.RoomForCollision(center);
                    else if (st.ShellInLimbo) room = 0;
                    else { int at = layout.RoomAt(center); room = at > 0 ? at : 1; }
                    // && binds tighter than ||: prop doors and game-archetype doors both qualify.
                    if (props.TryGetValue(e.Archetype, out var door) && door.Door || doorEntities.Contains(e))
                    {
                        // A portal's centre is taken as the midpoint of corners 0 and 2, its
                        // diagonal.
                        var portal = layout.Portals.OrderBy(p => Vector3.Distance((p.Corners[0] + p.Corners[2]) * 0.5f, center)).FirstOrDefault();
                        // Doors farther than 2.5 m from every portal stay in their own room and
                        // raise a warning.
                        if (portal != null && Vector3.Distance((portal.Corners[0] + portal.Corners[2]) * 0.5f, center) < 2.5f)
                        {
                            portal.AttachedEntities.Add(i);
                            room = portal.RoomFrom;
                        }
                        else rep.Warnings.Add("Door '" + e.Archetype + "' is not in a portal.");
                    }
                    // Room index 0 receives shell parts placed in limbo as well as entities
                    // outside every room.
                    layout.Rooms[room].Entities.Add(i);
                }
            }

            // ------ the clip dictionary: all animations of the resource in one .ycd ------
            if (uvClips.Count > 0 || timelineClips.Count > 0 || boneClips.Count > 0)
            {
                // Object-set UV clips alone use the plain UV writer; as soon as timeline or bone
                // clips exist, every clip is converted and written through YcdIO.
                string ycd = timelineClips.Count == 0 && boneClips.Count == 0 ? AnimXml.ClipDictionary(uvClips)
                    : YcdIO.ToXml(uvClips.Select(AnimGta.FromUvClip).Concat(timelineClips).Concat(boneClips));
                // Falls back to the main folder if no model chose one.
                files.Add((yfdDir ?? (isMlo ? mloDir : extDir), name + "_anims", ycd, "ycd", null));
                rep.Info.Add($"{uvClips.Count + timelineClips.Count} UV animation(s){(boneClips.Count > 0 ? $" + {boneClips.Count} bone animation(s)" : "")} at 30 fps in {name}_anims.ycd (archetype flags UV anims + auto start){(timelineClips.Count > 0 ? $", {timelineClips.Count} from the timeline keys" : "")}.");
            }

            // ------ ytyp, ymap ------
            progress?.Invoke("Archetypes and placement");
            var mainDir = isMlo ? mloDir : extDir;
            // The ytyp carries the MLO archetype, its rooms and its entity-set entities only when
            // there is an MLO.
            files.Add((mainDir, name, MetaXml.Ytyp(name, arch, isMlo ? name : null, ents, isMlo ? layout : null, portalEnts), "ytyp", null));

            if (isMlo)
            {
                var mn = new Vector3(float.MaxValue); var mx = new Vector3(float.MinValue);
                // The MLO ymap's extent is fitted around the eight world-space corners of the
                // Rooms[0] box.
                foreach (var c in Corners(layout.Rooms[0].Min, layout.Rooms[0].Max))
                { var w = P(c); mn = Vector3.Min(mn, w); mx = Vector3.Max(mx, w); }
                files.Add((mloDir, name + "_milo_", MetaXml.YmapMlo(name + "_milo_", name, scene.GtaOrigin, heading, layout.ExitPortals,
                    mn, mx, (st.DefaultEntitySets ?? "").Split(',').Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => SafeName(n.Trim()))), "ymap", null));
            }
            if (extEnts.Count > 0)
                files.Add((extDir, name + "_exterior", MetaXml.YmapEntities(name + "_exterior", extEnts), "ymap", null));
            // The count covers MLO entities and exterior entities, but not entity-set members.
            rep.Entities = ents.Count + extEnts.Count;

            // ------ compile ------
            progress?.Invoke("Compiling game files");
            // The resource root is created even when every compile fails, so the file list can be
            // stored.
            Directory.CreateDirectory(resRoot);
            // The list of files the previous export wrote, so that the ones this export no longer writes are removed.
            var previous = Path.Combine(resRoot, ".welreto_export.txt");
            // Blank lines in the stored list are ignored; a missing list means nothing is cleaned
            // up.
            var prior = File.Exists(previous) ? File.ReadAllLines(previous).Where(l => l.Length > 0).ToList() : new List<string>();
            foreach (var (dir, baseName, xml, kind, tex) in files)
            {
                Directory.CreateDirectory(dir);
                if (st.WriteXml)
                {
                    // XML sources mirror the resource's folder layout under the sibling "_xml"
                    // folder, with the texture DDS files next to them.
                    string xml2 = Path.Combine(xmlRoot, Path.GetRelativePath(resRoot, dir));
                    Directory.CreateDirectory(xml2);
                    File.WriteAllText(Path.Combine(xml2, baseName + "." + kind + ".xml"), xml);
                    if (tex != null) foreach (var t in tex)
                        File.WriteAllBytes(Path.Combine(xml2, t.FileName), t.Dds);
                }
                try
                {
                    // Compile errors, write errors and read-back errors all land in the catch. A
                    // failed file is then missing from rep.Files.
                    var data = Compile(xml, kind, tex, tmp);
                    string path = Path.Combine(dir, baseName + "." + kind);
                    File.WriteAllBytes(path, data);
                    Verify(data, kind, baseName);
                    rep.Files.Add(Path.GetRelativePath(resRoot, path));
                }
                catch (Exception ex) { rep.Errors.Add($"{baseName}.{kind}: {ex.Message}"); }
            }

            // Patches are asked for only when a delegate is installed and at least one cut setting
            // has the minimum length checked here.
            if (GameMapPatches != null &&
                (st.OccluderCut is { Length: >= 10 } || st.EntranceCut is { Length: >= 7 } || st.WindowCut is { Length: >= 7 }))
            {
                try
                {
                    foreach (var (file, bytes, note) in GameMapPatches(st))
                    {
                        Directory.CreateDirectory(extDir);
                        string patchPath = Path.Combine(extDir, file);
                        // Patch files are written as given, into the exterior folder, and counted
                        // like compiled files.
                        File.WriteAllBytes(patchPath, bytes);
                        rep.Files.Add(Path.GetRelativePath(resRoot, patchPath));
                        if (!string.IsNullOrEmpty(note)) rep.Info.Add(note);
                    }
                }
                catch (Exception ex) { rep.Warnings.Add("Game files for the building (occluders, entrance) not written: " + ex.Message); }
            }

            // Anything the last export listed and this one did not write is deleted.
            foreach (var gone in prior.Except(rep.Files))
            {
                var f = Path.GetFullPath(Path.Combine(resRoot, gone));
                // Entries that resolve outside the resource root are skipped, so a path such as
                // "../x" in the list cannot delete anything beyond it.
                if (!f.StartsWith(Path.GetFullPath(resRoot), StringComparison.OrdinalIgnoreCase)) continue;
                // Only game file types are deleted; other files left in the folder are never
                // touched.
                if (Path.GetExtension(f).ToLowerInvariant() is not (".ydr" or ".yft" or ".ybn" or ".ytd" or ".ycd" or ".ytyp" or ".ymap")) continue;
                if (File.Exists(f))
                    try { File.Delete(f); rep.Info.Add("Removed old file " + gone); } catch { }
            }
            // The list is saved before fxmanifest.lua and the interior JSON are added to
            // rep.Files, so those two are never candidates for deletion.
            File.WriteAllLines(previous, rep.Files);

            // ------ manifest ------
            var ytypRel = rep.Files.FirstOrDefault(f => f.EndsWith(".ytyp", StringComparison.OrdinalIgnoreCase))?.Replace('\\', '/');
            string manifest = Path.Combine(resRoot, "fxmanifest.lua");
            // A new manifest is written only when none exists.
            if (!File.Exists(manifest))
                File.WriteAllText(manifest, Manifest(name, ytypRel));
            else if (ytypRel != null && !File.ReadAllText(manifest).Contains(Path.GetFileName(ytypRel), StringComparison.OrdinalIgnoreCase))
            {
                // An existing fxmanifest keeps the owner's lines; only the ytyp request is added.
                File.AppendAllText(manifest, "\ndata_file 'DLC_ITYP_REQUEST' '" + ytypRel + "'\n");
                rep.Info.Add("fxmanifest.lua: added data_file 'DLC_ITYP_REQUEST' '" + ytypRel + "' (the game needs it to know the models).");
            }
            rep.Files.Add("fxmanifest.lua");

            // ------ entity sets for the script ------
            if (isMlo && portalEnts.Count > 0)
            {
                // Tints missing from the parsed settings default to 0.
                var tints = ModularJson.ParseTints(st.EntitySetTints);
                var defs = (st.DefaultEntitySets ?? "").Split(',').Select(n => SafeName(n.Trim())).Where(n => n != "")
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                // One entry per entity set, with its member count and whether it is listed among
                // the defaults (matched case-insensitively).
                var sets = portalEnts.GroupBy(e => e.EntitySet)
                    .Select(g => new ModularJson.SetInfo(g.Key, g.Count(), defs.Contains(g.Key), tints.TryGetValue(g.Key, out var tint) ? tint : 0))
                    .ToList();
                // The JSON is written directly, not through the compile queue, and is not covered
                // by the stale-file cleanup.
                File.WriteAllText(Path.Combine(resRoot, name + "_interior.json"), ModularJson.House(name, name, sets));
                rep.Files.Add(name + "_interior.json");
                rep.Info.Add($"{name}_interior.json: {sets.Count} entity set(s) for the script ({string.Join(", ", sets.Select(x => x.Name))}).");
            }

            // Texture warnings are de-duplicated because the same texture can fail for many
            // models.
            rep.Warnings.AddRange(bank.Warnings.Distinct());
            // The summary goes first in the info list; the room count leaves out index 0.
            rep.Info.Insert(0, isMlo
                ? $"MLO '{name}': {layout.Rooms.Count - 1} room(s), {layout.Portals.Count} portal(s) ({layout.ExitPortals} to the outside), {ents.Count} entities."
                : $"Map '{name}': {extEnts.Count} entities.");
            if (st.WriteXml) rep.Info.Add("CodeWalker XML sources: " + xmlRoot);
        }
        catch (Exception ex) { rep.Errors.Add(ex.Message); }
        finally { try { Directory.Delete(tmp, true); } catch { } }

        return rep;
    }

    /// <summary>
    /// Queues the drawable and, when textures are kept apart, a texture dictionary of the same
    /// name. It also appends the archetype that callers later fetch with arch.Last.
    /// </summary>
    private static void WriteModel(GtaModel model, string dir, List<(string, string, string, string, List<ExportTexture>?)> written,
        TextureBank bank, GtaProjectSettings st, List<ArchetypeDef> archetypes, ExportReport rep)
    {
        string xml = CwXml.Drawable(model, bank, embedTextures: !st.SeparateYtd, out var textures);
        written.Add((dir, model.Name, xml, "ydr", textures));
        // A separate .ytd is written only when the model has textures; otherwise the archetype
        // gets an empty dictionary name.
        if (st.SeparateYtd && textures.Count > 0)
            written.Add((dir, model.Name, CwXml.TextureDictionary(textures), "ytd", textures));
        archetypes.Add(new ArchetypeDef
        {
            Name = model.Name, LodDist = model.LodDist, Min = model.Min, Max = model.Max,
            TextureDictionary = st.SeparateYtd && textures.Count > 0 ? model.Name : "",
            HdTextureDist = MathF.Min(100, model.LodDist),
        });
        rep.Models++;
    }

    /// <summary>
    /// Like WriteModel, but writes a fragment (.yft) and marks the archetype as a fragment asset.
    /// </summary>
    private static void WriteFragment(GtaModel model, SceneObject o, string dir,
        List<(string, string, string, string, List<ExportTexture>?)> written, TextureBank bank,
        GtaProjectSettings st, List<ArchetypeDef> archetypes, ExportReport rep)
    {
        int mat = Math.Clamp(o.Gta.CollisionMaterial, 0, CollisionMaterials.Names.Length - 1);
        // A fragment always carries collision: the prop's embedded mesh when it has triangles,
        // otherwise a box around the model.
        var col = model.EmbeddedCollision is { IsEmpty: false } c ? c
                : CollisionMesh.Box(model.Min, model.Max, mat);
        string xml = CwXml.Fragment(model, bank, embedTextures: !st.SeparateYtd, col, o.Gta.FragMass, out var textures);
        written.Add((dir, model.Name, xml, "yft", textures));
        if (st.SeparateYtd && textures.Count > 0)
            written.Add((dir, model.Name, CwXml.TextureDictionary(textures), "ytd", textures));
        archetypes.Add(new ArchetypeDef
        {
            Name = model.Name, LodDist = model.LodDist, Min = model.Min, Max = model.Max,
            TextureDictionary = st.SeparateYtd && textures.Count > 0 ? model.Name : "",
            HdTextureDist = MathF.Min(100, model.LodDist), AssetType = "ASSET_TYPE_FRAGMENT",
        });
        rep.Models++;
        rep.Info.Add($"{model.Name}.yft: fragment, {o.Gta.FragMass:0.#} kg, {col.TriangleCount} collision triangle(s).");
    }

    /// <summary>Exports the selection as one model file (.ydr, or .yft for a fragment).</summary>
    public static string ExportModelFile(Scene scene, IReadOnlyList<SceneObject> objects, string path,
        Func<string, RgbaImage?> imageLoader, IEnumerable<string>? textureFolders = null, bool collisions = true)
    {
        if (objects.Count == 0) throw new InvalidOperationException("Nothing selected.");
        // Descendants of each picked object are added and duplicates removed; objects[0] stays the
        // first entry and serves as the model's pivot.
        objects = [.. objects.Concat(objects.SelectMany(scene.Descendants)).Distinct()];    // children ride with what's picked
        // Bones and ignored objects are dropped, but the first entry is always kept.
        objects = [.. objects.Where(o => !o.IsBone && o.Gta.Role != GtaRole.Ignore || o == objects[0])];  // bones are not geometry
        var names = new List<string>();
        var skins = new Dictionary<int, SkinExport.Source>();
        if (scene.Objects.Any(o => o.Modifiers?.Count > 0))
        {
            var ids = objects.Select(o => o.Id).ToList();
            scene = scene.Clone();
            // Messages from taking skins go to names and are appended to the returned summary.
            skins = SkinExport.Take(scene, names);
            foreach (var o in scene.Objects) o.BakeModifiers();
            // Objects are looked up again by Id in the clone, so the rest of the method works on
            // baked copies.
            objects = ids.Select(scene.Find).Where(o => o != null).ToList()!;
        }

        bool isFragment = path.EndsWith(".yft", StringComparison.OrdinalIgnoreCase);
        var name = SafeName(Path.GetFileNameWithoutExtension(path));
        var first = objects[0];
        // Only rotation and position are removed, so the first object's scale stays in the
        // geometry.
        Matrix4x4.Invert(Matrix4x4.CreateFromQuaternion(first.Rotation) * Matrix4x4.CreateTranslation(first.Position), out var toLocal);
        // Fragments are never skinned here.
        var skinSrc = !isFragment && skins.TryGetValue(first.Id, out var s) ? s : null;
        // Geometry is what the selection holds as Drawables or as plain game meshes.
        static bool Geometry(SceneObject o) => o.GtaType is GtaObjectType.Drawable or GtaObjectType.Mesh;
        // A skinned export keeps only the first object's mesh; otherwise every LOD 0 Drawable or
        // Mesh in the selection is merged.
        var entries = objects.Where(o => Geometry(o) && o.Gta.LodLevel == 0 && (skinSrc == null || o == first))
                              .Select(o => (o, o.World * toLocal)).ToList();
        var m = GtaModel.Build(name, scene, entries);
        if (m.IsEmpty) throw new InvalidOperationException("The selection has no polygons.");
        m.Lights.AddRange(objects.Where(o => o.GtaType == GtaObjectType.Light).Select(o => ModelLight.From(o, toLocal)));
        // Hand-made LOD levels of the selection.
        var ring = new List<List<(SceneObject, Matrix4x4)>>();
        for (int lv = 1; lv <= 3; lv++)
            ring.Add(objects.Where(o => Geometry(o) && o.Gta.LodLevel == lv).Select(o => (o, o.World * toLocal)).ToList());
        m.LodDist = first.Gta.LodDist > 0 ? first.Gta.LodDist : AutoLod(m, 100f);
        // Fragments get no LOD levels, and the LOD messages go into a throw-away report.
        if (!isFragment) BuildLods(m, scene, entries, ring, first.Gta, new ExportReport());
        if (skinSrc != null)
        {
            m.Skin = SkinExport.Make(scene, first, skinSrc, first.World * toLocal, name);
            m.Skin.Assign(m);
        }
        int mat = Math.Clamp(first.Gta.CollisionMaterial, 0, CollisionMaterials.Names.Length - 1);
        var col = new CollisionMesh();
        // Collision order: explicit Collision objects; if none, geometry set to Mesh collision; if
        // still empty, a box for fragments or for Box mode.
        if (collisions)
        {
            foreach (var o in objects.Where(o => o.GtaType == GtaObjectType.Collision))
                col.AddCollisionObject(o, o.World * toLocal, 0);
            if (col.IsEmpty)
                foreach (var o in objects.Where(o => Geometry(o) && o.Gta.PropCollision == GtaPropCollision.Mesh))
                    col.AddObject(o, o.World * toLocal, mat, _ => 0, 0u);
            if (col.IsEmpty)                          // explicit collision wins over the box
                if (isFragment || first.Gta.PropCollision == GtaPropCollision.Box)
                    col = CollisionMesh.Box(m.Min, m.Max, mat);
        }

        var bank = new TextureBank { ImageLoader = imageLoader };
        if (textureFolders != null) bank.SearchFolders.AddRange(textureFolders);
        string xml, kind;
        List<ExportTexture> textures;
        if (isFragment)
        {
            xml = CwXml.Fragment(m, bank, true, col, first.Gta.FragMass, out textures); kind = "yft";
        }
        else
        {
            // A drawable embeds collision only when there is some; a fragment always receives col,
            // empty or not.
            if (!col.IsEmpty) m.EmbeddedCollision = col;
            // Textures are always embedded in single-file exports.
            xml = CwXml.Drawable(m, bank, true, out textures); kind = "ydr";
        }

        // Each call uses its own temporary folder, removed even when compiling throws.
        var tmp = Path.Combine(Path.GetTempPath(), "welreto_quick_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tmp);
        try
        {
            var data = Compile(xml, kind, textures, tmp);
            // The file is checked before writing, so a bad build never reaches the target path.
            Verify(data, kind, name);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.WriteAllBytes(path, data);
        }
        finally { try { Directory.Delete(tmp, true); } catch { } }

        return $"{Path.GetFileName(path)}: {m.VertexCount:N0} vertices, {textures.Count} texture(s) embedded" +
               $"{(col.IsEmpty ? "" : $", {col.TriangleCount} collision triangle(s)")}" +
               (m.Skin != null ? $", skinned ({m.Skin.Bones.Count - 1} bone(s), bind pose)" : "") +
               string.Concat(names.Select(w => "\n" + w));
    }

    /// <summary>XML string -> RSC7 bytes, via CodeWalker.</summary>
    internal static byte[] Compile(string xml, string kind, List<ExportTexture>? textures, string tmpDir)
    {
        // Throws on malformed XML before any file is written.
        var doc = new System.Xml.XmlDocument();
        doc.LoadXml(xml);
        switch (kind)
        {
            case "ydr": case "ytd": case "yft":
                // The builder reads the texture pixels from a folder, so the textures are written out first.
                var tmpTex = Path.Combine(tmpDir, Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(tmpTex);
                if (textures != null)
                    foreach (var t in textures)
                        File.WriteAllBytes(Path.Combine(tmpTex, t.FileName), t.Dds);
                // "ytd" is the only other kind that reaches this switch.
                return kind switch
                {
                    "ydr" => XmlYdr.GetYdr(doc, tmpTex).Save(),
                    "yft" => XmlYft.GetYft(doc, tmpTex).Save(),
                    _     => XmlYtd.GetYtd(doc, tmpTex).Save(),
                };
            case "ybn": return XmlYbn.GetYbn(doc).Save();
            case "ycd": return XmlYcd.GetYcd(doc).Save();
            // Manifest files are built as PSO metadata; a null result from CodeWalker becomes an
            // exception.
            case "ymf": return XmlMeta.GetData(doc, CodeWalker.GameFiles.MetaFormat.PSO, tmpDir) ?? throw new InvalidDataException("CodeWalker could not build the ymf.");
            case "ytyp":
            case "ymap":
                return XmlMeta.GetData(doc, CodeWalker.GameFiles.MetaFormat.RSC, tmpDir) ?? throw new InvalidDataException("CodeWalker could not build the file.");
            default: throw new NotSupportedException(kind);
        }
    }

    /// <summary>
    /// Loads the compiled bytes back and throws when the main part is missing. A .ytd only has to
    /// load, and kinds not listed, such as ymf, are not checked.
    /// </summary>
    internal static void Verify(byte[] data, string kind, string name)
    {
        switch (kind)
        {
            case "ydr":
                var d = new YdrFile(); d.Load(data);
                if (d.Drawable == null) throw new InvalidDataException("drawable did not load back");
                break;
            case "yft":
                var f = new YftFile(); f.Load(data);
                // A fragment also needs its first physics LOD, not just the drawable.
                if (f.Fragment?.Drawable == null || f.Fragment.PhysicsLODGroup?.PhysicsLOD1 == null) throw new InvalidDataException("fragment did not load back");
                break;
            case "ybn":
                var b = new YbnFile(); b.Load(data);
                if (b.Bounds == null) throw new InvalidDataException("bounds did not load back");
                break;
            case "ytyp":
                var t = new YtypFile(); t.Load(data);
                if (t.AllArchetypes == null) throw new InvalidDataException("archetypes did not load back");
                break;
            case "ymap":
                var m = new YmapFile(); m.Load(data);
                if (m.AllEntities == null) throw new InvalidDataException("entities did not load back");
                break;
            case "ytd":
                var ytd = new YtdFile(); ytd.Load(data);
                break;
            case "ycd":
                var c = new YcdFile(); RpfFile.LoadResourceFile(c, data, 46);
                if (c.ClipDictionary == null) throw new InvalidDataException("clips did not load back");
                break;
        }
    }

    /// <summary>
    /// Builds the fxmanifest text: a fixed header, plus the files and DLC_ITYP_REQUEST entries when
    /// a ytyp path is known.
    /// </summary>
    private static string Manifest(string res, string? ytypRel = null) =>
        "fx_version 'cerulean'\ngame 'gta5'\nlua54 'yes'\n\nauthor 'Solrotix Modding'\ndescription '" + res + " - exported with Landenor'\nversion '1.0.0'\n\nthis_is_a_map 'yes'\n" +
        (ytypRel != null ? $"\nfiles {{ '{ytypRel}' }}\ndata_file 'DLC_ITYP_REQUEST' '{ytypRel}'\n" : "");

    /// <summary>The object's own mesh as collision, transformed by <paramref name="m"/>.</summary>
    private static CollisionMesh MeshCollision(SceneObject o, Matrix4x4 m, int type)
    {
        var cm = new CollisionMesh();
        // Every triangle goes to room 0 with no flags.
        cm.AddObject(o, m, type, _ => 0, 0u);
        return cm;
    }

    /// <summary>Level-of-detail models and distances: hand-made LOD meshes when present, otherwise
    /// automatic simplification (and nothing at all for a small model).</summary>
    private static void BuildLods(GtaModel model, Scene scene, List<(SceneObject O, Matrix4x4 World)> high,
        List<List<(SceneObject O, Matrix4x4 World)>>? manual, GtaInfo info, ExportReport rep)
    {
        // Hand-made levels win over automatic simplification whenever any level list has objects.
        bool provided = manual != null && manual.Any(l => l.Count > 0);
        int hiTris = high.Sum(h => h.O.Mesh.TriangleCount);
        if (provided)
        {
            foreach (var lod in manual!)
            {
                // The chain stops at the first empty level. Example: levels 1 and 3 set, level 2
                // empty, gives one LOD.
                if (lod.Count == 0) break;
                var gm = GtaModel.Build(model.Name, scene, lod);
                if (!gm.IsEmpty) model.Lods.Add(gm);
            }
        }
        else if (info.AutoLod && hiTris >= 300)
        {
            // Default ratios keep half, a quarter and a tenth of the triangles; at most three are
            // used.
            foreach (float ratio in (info.LodRatios ?? [0.5f, 0.25f, 0.1f]).Take(3))
            {
                // A ratio outside (0, 1) ends the list rather than being skipped.
                if (ratio <= 0) break;
                if (ratio >= 1) break;
                var lod = high.Where(h => h.O.Mesh.Faces.Count > 0).Select(h =>
                    (h.O.Clone(Mesh.MeshSimplify.Decimate(h.O.Mesh, ratio)), h.World)).ToList();
                var gm = GtaModel.Build(model.Name, scene, lod);
                if (gm.IsEmpty) break;
                model.Lods.Add(gm);
            }
        }
        if (model.Lods.Count == 0) return;

        var dists = info.LodDistances ?? new float[4];
        // Without a set distance, the first switch is at 3 x radius but no less than 20 m.
        // Example: radius 10 gives 30, then 60, 120 and 240 for unset levels.
        var d0 = dists[0] > 0 ? dists[0] : MathF.Max(20f, model.Radius * 3f);
        var sel = new float[4];
        sel[0] = d0;
        for (int i = 1; i < 4; i++) sel[i] = dists[i] > 0 ? dists[i] : sel[i - 1] * 2f;
        int used = model.Lods.Count;
        // used is at most 3, so sel[used] is in range. Example: two LODs and LodDist 100 give
        // LodDist max(100, 120) = 120.
        model.LodDist = MathF.Max(model.LodDist, sel[used]);      // the coarsest level still has to be reachable
        sel[used] = model.LodDist;
        // Levels beyond the ones built are set to the final draw distance.
        for (int i = used + 1; i < 4; i++) { sel[i] = model.LodDist; }
        model.LodDists = sel;
        rep.Info.Add($"{model.Name}: {model.Lods.Count} LOD level(s) ({(provided ? "your LOD meshes" : "generated")}), High up to {sel[0]:0} m.");
    }

    /// <summary>A mesh that lies away from its origin is drawn that far from its entity, so its
    /// LOD distances grow by the offset.</summary>
    private static void PivotShift(GtaModel m)
    {
        float off = ((m.Min + m.Max) * 0.5f).Length();
        // Offsets under 1 m change nothing.
        if (off < 1f) return;                        // already centered on the origin
        m.LodDist = MathF.Ceiling((m.LodDist + off) / 10f) * 10f;
        if (m.LodDists != null)
            for (int i = 0; i < m.LodDists.Length; i++) m.LodDists[i] = MathF.Min(m.LodDists[i] + off, m.LodDist);
    }

    /// <summary>
    /// Example: radius 20 with a 100 m minimum gives max(100, 110) = 110, rounded to the nearest 10
    /// m.
    /// </summary>
    private static float AutoLod(GtaModel m, float min) => MathF.Round(MathF.Max(min, m.Radius * 3f + 50f) / 10f) * 10f;

    /// <summary>
    /// False without an MLO. Otherwise the point must lie in the Rooms[0] box grown by gap on every
    /// side.
    /// </summary>
    public static bool InsideMlo(MloLayout layout, Vector3 p, float gap)
        => layout.Rooms.Count > 1 && Inside(p, layout.Rooms[0].Min - new Vector3(gap), layout.Rooms[0].Max + new Vector3(gap));
    private static Vector3 Center(SceneObject o) { var (a, b) = o.WorldBounds(); return (a + b) * 0.5f; }
    /// <summary>
    /// Bounds are inclusive on both ends.
    /// </summary>
    private static bool Inside(Vector3 p, Vector3 mn, Vector3 mx) =>
        p.X >= mn.X && p.Y >= mn.Y && p.Z >= mn.Z && p.X <= mx.X && p.Y <= mx.Y && p.Z <= mx.Z;

    /// <summary>
    /// Fits a new axis-aligned box around all eight transformed corners, because a rotated box no
    /// longer matches its old min and max.
    /// </summary>
    private static (Vector3 Min, Vector3 Max) WorldBox(Vector3 mn, Vector3 mx, Func<Vector3, Vector3> toWorld)
    {
        var a = new Vector3(float.MaxValue); var b = new Vector3(float.MinValue);
        foreach (var c in Corners(mn, mx)) { var w = toWorld(c); a = Vector3.Min(a, w); b = Vector3.Max(b, w); }
        return (a, b);
    }

    private static IEnumerable<Vector3> Corners(Vector3 mn, Vector3 mx)
    {
        // Bits 0, 1 and 2 of i pick max or min for X, Y and Z, giving all eight corners once.
        for (int i = 0; i < 8; i++)
            yield return new Vector3((i & 1) != 0 ? mx.X : mn.X, (i & 2) != 0 ? mx.Y : mn.Y, (i & 4) != 0 ? mx.Z : mn.Z);
    }

    /// <summary>
    /// Groups objects into lists whose face-corner counts stay within budget, in X then Y order so
    /// neighbouring objects tend to share a part. Example: budget 1000 and objects of 600 and 500
    /// give two lists.
    /// </summary>
    private static IEnumerable<List<SceneObject>> SplitByVerts(List<SceneObject> objs, int budget, ExportReport rep)
    {
        var cur = new List<SceneObject>();
        int n = 0;
        foreach (var o in objs.OrderBy(o => o.Position.X).ThenBy(o => o.Position.Y))
        {
            int v = o.Mesh.Faces.Sum(f => f.V.Length);
            // An object over the budget still gets a list of its own; it is only warned about.
            if (v > budget) rep.Warnings.Add($"'{o.Name}' alone may exceed {budget} vertices; split it.");
            // A list is only closed when it already holds something, so no empty list is ever
            // yielded.
            if (cur.Count > 0 && n + v > budget) { yield return cur; cur = []; n = 0; }
            cur.Add(o); n += v;
        }
        if (cur.Count > 0) yield return cur;
    }

    /// <summary>
    /// One archetype for props: the first object supplies the pivot, scale and settings, and every
    /// instance gets its own entity.
    /// </summary>
    private sealed class PropModel
    {
        public string Name = null!;
        public SceneObject First = null!;
        public GtaModel Model = null!;
        public bool Door;
        public List<SceneObject> Instances = new();
    }

    /// <summary>
    /// Holds the mesh of the first object given an archetype name, so later objects under that name
    /// can be compared against it.
    /// </summary>
    private sealed record PolyMeshRef(WelreTo.Core.Mesh.PolyMesh Mesh);
}
