using System.Numerics;
using WelreTo.Core.Addons;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.Core.Tools;

namespace WelreTo.Editor;

/// <summary>
/// The editor drives the app's own windows the way you would, then judges the result.
///
/// A runbook is an IEnumerable so frames render between steps.
/// </summary>
public sealed partial class EditorApp : IDisposable, IAddonHost
{
    // DEMO: AUTO-SCALE TO GTA PROPORTIONS
    /// <summary>
    /// Auto-scale on scene props: a stool modelled 2.0 tall.
    /// Select it with a chair and a crate beside it, auto-scale: stool 0.75 m, chair exactly 0.9 m,
    /// crate untouched (no clue), scaling anchored at the floor and at the centre.
    /// </summary>
    IEnumerable<object> ScaleToGtaProductionRunbook()
    {
        Fresh();
        var stool = Scene.Add("stool", Primitives.Box(0.4f, 0.4f, 2.0f, 1, 1, 1, 0), new(1f, 2f, 0.5f));
        stool.Name = "Tabouret_Bar";
        var chair = Scene.Add("chair", Primitives.Box(0.5f, 0.5f, 0.3f, 1, 1, 1, 0), new(-1f, 0f, 0f));
        chair.Name = "office_chair";
        var crate = Scene.Add("crate", Primitives.Box(1f, 1f, 1f, 1, 1, 1, 0), new(3f, 0f, 0f));
        crate.Name = "crate";
        SelectOnly(stool);
        var ped = AddPedReference();
        // With no ped the bounds stay default and the check fails on the null test rather than
        // throwing.
        var (pmin, pmax) = ped?.WorldBounds() ?? default;
        Expect(ped is not null && MathF.Abs(pmax.Z - pmin.Z - 1.818f) < 0.01f && ped.Gta.Role == GtaRole.Piece
            && pmin.X > stool.WorldBounds().Max.X,
            $"ped added beside the stool: {pmax.Z - pmin.Z:0.000} m tall, never exported");

        SelectOnly(stool, chair, crate);
        var floorBefore = stool.WorldBounds().Min.Z;
        var midBefore = (stool.WorldBounds().Min + stool.WorldBounds().Max) * 0.5f;
        var made = AutoScale();
        var (smin, smax) = stool.WorldBounds();
        var (cmin, cmax) = chair.WorldBounds();
        var (kmin, kmax) = crate.WorldBounds();
        // Two props scale: the stool by its name, the chair by its name; the crate matches no kind
        // and keeps its 1 m height.
        Expect(made == 2 && MathF.Abs(smax.Z - smin.Z - 0.75f) < 0.005f && MathF.Abs(cmax.Z - cmin.Z - 0.90f) < 0.005f
            && MathF.Abs(kmax.Z - kmin.Z - 1f) < 0.005f,
            $"auto scale: stool {smax.Z - smin.Z:0.000} m, chair {cmax.Z - cmin.Z:0.000} m, unknown crate untouched ({kmax.Z - kmin.Z:0.000} m)");
        var midAfter = (smin + smax) * 0.5f;
        // Scaling is anchored at the base: the floor Z and the XY centre must not move, within 2
        // mm.
        Expect(MathF.Abs(smin.Z - floorBefore) < 0.002f && MathF.Abs(midAfter.X - midBefore.X) < 0.002f
            && MathF.Abs(midAfter.Y - midBefore.Y) < 0.002f,
            "scaled around its base: still on the floor, same spot");

        DoUndo();
        // Undo rebuilds the scene objects, so the old references are stale; look them up again by
        // name before measuring.
        stool = Obj("Tabouret_Bar")!;
        crate = Obj("crate")!;
        Expect(stool is not null && MathF.Abs(stool.WorldBounds().Max.Z - stool.WorldBounds().Min.Z - 2.0f) < 0.005f,
            "undo puts the sizes back");

        // Pick the category yourself: a crate as a desk reads 0.80 m instead of the unknown crate's untouched 1 m.
        SelectOnly(crate);
        // A kind picked by hand overrides the name-based guess, so a crate with no clue of its own
        // still gets the desk height.
        AutoScale(GtaScale.Kinds.First(k => k.Id == "desk"));
        Expect(MathF.Abs(crate.WorldBounds().Max.Z - crate.WorldBounds().Min.Z - 0.8f) < 0.005f,
            "kind picked by hand: crate as a desk = 0.80 m");
        yield return Frames(3);
        yield return Shot("gta_scale");
    }

    // DEMO: SCULPT MODE
    /// <summary>
    /// Sculpt mode on a noisy sphere: smoothing calms the noise, undo brings the original surface back.
    /// </summary>
    IEnumerable<object> SculptRunbook()
    {
        Fresh();
        Params.Radius = 1f;
        Params.Segments = 48;
        var rock = Prim(CreateKind.Sphere, new Vector3(0f, 0f, 1f));
        rock.Name = "tripo_rock";
        // Fixed seed keeps the noise, and so the spread numbers, the same on every run.
        var rnd = new System.Random(7);
        // Centroid in mesh space, taken before the noise, so the later dabs aim at the middle of
        // the sphere.
        var ctr = rock.Mesh!.Verts.Aggregate(Vector3.Zero, (a, b) => a + b) / rock.Mesh.Verts.Count;
        float Spread() => MeshSpread(rock.Mesh!);
        Do("noise", () =>
        {
            for (var i = 0; i < (rock.Mesh?.Verts.Count ?? 0); i++)
            {
                var v = rock.Mesh!.Verts[i];
                // Each axis moves by Noise scaled by 0.5, so the noise adds to the radius spread
                // that Spread reports.
                rock.Mesh.Verts[i] = v + new Vector3(Noise(rnd), Noise(rnd), Noise(rnd)) * 0.5f;
            }
            MeshOps.RecalcNormals(rock.Mesh!);
            rock.Touch();
        });
        var noisySpread = Spread();

        SelectOnly(rock);
        ToggleSculptMode();
        Expect(SculptMode && sculptSession is not null, "sculpt mode on, brush sized from the mesh");

        Sculpt.Brush = SculptBrush.Grab;
        SculptWhole(rock, false);
        Sculpt.Brush = SculptBrush.Smooth;
        Sculpt.SymX = true;
        Do("dabs", () =>
        {
            sculptHover = (Vector3.Transform(ctr, rock.World), Vector3.Normalize(new Vector3(0f, 1f, 0f)),
                Sculpt.Radius, true);
            SculptStamp(rock);
        });
        var smoothSpread = Spread();

        foreach (var vp in Viewports) FrameSelection(vp);
        // Hover placed off-centre on the surface so the brush circle shows in the screenshot.
        sculptHover = (Vector3.Transform(ctr + new Vector3(0.7f, 0f, 0.7f), rock.World), Vector3.Normalize(new Vector3(1f, 0f, 1f)),
            Sculpt.Radius, true);
        yield return Frames(3);
        yield return Shot("sculpt_mode");

        Note($"radius spread {noisySpread:0.0000} -> {smoothSpread:0.0000}");
        // Smoothing must cut the spread by at least a fifth, for example 0.1000 down to below
        // 0.0800.
        Expect(smoothSpread < noisySpread * 0.8f, "smooth all + smooth strokes calm the noise");

        // Two undos: one for the smooth dabs, one for the whole-mesh pass; the noise step stays,
        // so the spread should match noisySpread.
        DoUndo();
        DoUndo();
        yield return Frames(1);
        // After undo the rock is a different instance; refetch it by Id or Spread would read the
        // smoothed mesh.
        rock = Scene.Find(rock.Id)!;
        Expect(MathF.Abs(Spread() - noisySpread) < 1e-4f, "undo brings the original surface back");

        ToggleSculptMode();
        Expect(!SculptMode, "sculpt mode off");
    }

    // STAGE: SEND TO SERVER
    /// <summary>
    /// Send to Server: installs the bridge resource, sends the scene, checks the resource landed in the server folder.
    /// </summary>
    IEnumerable<object> SendToServerRunbook()
    {
        // Stage 1: the bridge resource and the server.cfg lines are on disk before anything is sent.
        var res = StPath("server_resources");
        Directory.CreateDirectory(res);
        Settings.ServerResourcesFolder = res;
        InstallBridge();
        Expect(File.Exists(Path.Combine(res, "welreto_bridge", "server.lua")) && bridgeCfg?.Contains("ensure welreto_bridge") == true,
            "bridge resource installed, server.cfg lines ready");
        yield return Frames(3);
        yield return Shot("bridge_help");

        // Stage 2: a scene to send, then Send to Server. The real work runs off-thread; wait for it, then look at the result.
        bridgeOpen = false;                   // the dialog would cover the status line in the screenshot
        // Only adds a box when the scene is empty, so Send to Server always has something to
        // export.
        if (Scene.Objects.Count == 0) Prim(CreateKind.Box, Vector3.Zero);
        SendToServer();
        // Waits up to 60 seconds for the off-thread send to clear sendTask before reading the
        // folder.
        yield return Until(() => sendTask is null, 60.0);
        yield return Frames(2);

        // The bridge folder sits in the same place, so it is left out and exactly one sent
        // resource must remain.
        var dirs = Directory.GetDirectories(res).Where(d => !d.EndsWith("welreto_bridge")).ToList();
        Expect(dirs.Count == 1 && Directory.GetFiles(dirs[0], "*.ydr", SearchOption.AllDirectories).Length > 0,
            $"resource copied into the server: {string.Join(", ", dirs.Select(d => Path.GetFileName(d)))}");
        Note($"status: {sendStatus}");
        yield return Shot("sent");
    }
}
