/*
 * Draws the editor's tool panels and runs the tools behind their buttons. The panels cover contact
 * shadows and sign glows, vertex colours, collision boxes, texture conversion and a link button
 * for a model-generation service. Each tool reads the current selection, checks it and reports
 * problems through SetStatus. Textures and materials are prepared first, and scene or mesh changes
 * are then passed as a callback to Do under a named action. The slider values live in shared tool
 * fields, so the settings stay in place between frames.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Json;
using ImGuiNET;
using WelreTo.Core.Addons;
using WelreTo.Core.Gta.Export;
using WelreTo.Core.Mesh;
using WelreTo.Core.Tools;
using WelreTo.Core.Scenes;
using WelreTo.Rendering;
using WelreTo.UI;
using Vector4 = System.Numerics.Vector4;

namespace WelreTo.Editor
{
    /// <summary>Editor application: scene, settings, and layout.</summary>
    public sealed partial class EditorApp : IDisposable, IAddonHost
    {
        private void ToolsShadowGlow()
        {
            // Splits the row into two equal widgets with 4 px between them: 404 px available gives
            // 200 px each. The second widget in each row uses -1 to fill what is left.
            float half = (ImGui.GetContentRegionAvail().X - 4f) / 2f;

            Ui.TextDisabled("Contact shadow (selected objects)");
            ImGui.SetNextItemWidth(half); ImGui.DragFloat("##shm", ref toolShadow.Margin, 0.005f, 0f, 2f, "margin %.2f m");
            ImGui.SameLine(); ImGui.SetNextItemWidth(-1f); ImGui.SliderFloat("##sho", ref toolShadow.Opacity, 0f, 1f, "opacity %.2f");
            ImGui.SetNextItemWidth(half); ImGui.SliderFloat("##shs", ref toolShadow.Softness, 0.01f, 1f, "softness %.2f");
            ImGui.SameLine(); ImGui.SetNextItemWidth(-1f); ImGui.SliderFloat("##shr", ref toolShadow.Roundness, 0.5f, 8f, "roundness %.1f");
            if (ImGui.Button("Add contact shadow", new Vector2(-1f, 0f)))
            {
                // Objects without faces are dropped, so an empty mesh counts as no selection.
                var objs = SelObjects().Where(o => o.Mesh.Faces.Count > 0).ToList();
                if (objs.Count == 0) SetStatus("Select the objects."); else
                {
                    // The texture name encodes the slider values, for example opacity 0.5,
                    // softness 0.3 and roundness 2.0 give solrotix_shadow_50_30_20. Settings that
                    // truncate to the same integers share one file name.
                    string tex = "solrotix_shadow_" + (int)(toolShadow.Opacity * 100) + "_" + (int)(toolShadow.Softness * 100) + "_" + (int)(toolShadow.Roundness * 10);
                    string file = SaveGenerated(tex, ProcTextures.BlobShadow(toolShadow.Opacity, toolShadow.Softness, toolShadow.Roundness, 128), false);
                    // The texture file and material are made before Do runs, and only the scene
                    // additions happen inside its callback.
                    var mat = ToolMaterial(tex, "decal", System.Numerics.Vector3.Zero); mat.DiffuseTexture = file;
                    Do("Contact Shadow", () =>
                    {
                        foreach (var src in objs)
                        {
                            var b = src.WorldBounds();
                            // Each shadow is sized from the source's world-space bounding box and
                            // the current shadow settings.
                            var d = DecalTools.FakeShadow(b.Min, b.Max, toolShadow);
                            d.Mesh.SetAllMaterial(mat.Id);
                            // The shadow is flagged NoAutoCollision and takes the role of the
                            // object it sits under.
                            var go = Scene.Add("shadow", d.Mesh, d.Position); go.Name = NextName("fake_shadow"); go.Gta.NoAutoCollision = true; go.Gta.Role = src.Gta.Role;
                        }
                    });
                }
            }
            ImGui.Separator();
            Ui.TextDisabled("Sign glow (selected lettering)");
            // Colour is copied into a local so it can be passed by ref, and it is written back
            // only when ColorEdit3 reports a change.
            var gc = toolGlow.Colour; if (ImGui.ColorEdit3("Colour##glow", ref gc)) toolGlow.Colour = gc;
            ImGui.SetNextItemWidth(half); ImGui.SliderFloat("##gcs", ref toolGlow.CoreSize, 0.002f, 0.15f, "core %.3f");
            ImGui.SameLine(); ImGui.SetNextItemWidth(-1f); ImGui.SliderFloat("##gci", ref toolGlow.CoreIntensity, 0f, 2f, "core int %.2f");
            ImGui.SetNextItemWidth(half); ImGui.SliderFloat("##ghs", ref toolGlow.HaloSize, 0.01f, 0.4f, "halo %.3f");
            ImGui.SameLine(); ImGui.SetNextItemWidth(-1f); ImGui.SliderFloat("##ghi", ref toolGlow.HaloIntensity, 0f, 2f, "halo int %.2f");
            ImGui.SetNextItemWidth(half); ImGui.DragFloat("##gob", ref toolGlow.OffsetBehind, 0.001f, 0.001f, 0.5f, "behind %.3f m");
            ImGui.SameLine(); ImGui.SetNextItemWidth(-1f);
            // The index chosen here is turned into a facing direction when the button is pressed.
            ImGui.Combo("##gface", ref toolGlowFacing, new string[] { "Faces auto", "Faces -Y", "Faces +Y", "Faces -X", "Faces +X" }, 5);
            if (ImGui.Button("Add sign glow", new Vector2(-1f, 0f)))
            {
                var objs = SelObjects().Where(o => o.Mesh.Faces.Count > 0).ToList();
                if (objs.Count == 0) { SetStatus("Select the lettering."); }
                else
                {
                    // Index 3 gives -X. Index 0, or any index outside 1 to 4, gives null, which
                    // leaves the direction to SignGlow.
                    toolGlow.Facing = toolGlowFacing switch { 1 => -System.Numerics.Vector3.UnitY, 2 => System.Numerics.Vector3.UnitY, 3 => -System.Numerics.Vector3.UnitX, 4 => System.Numerics.Vector3.UnitX, _ => null };
                    // All selected meshes and their world matrices go into a single call, which
                    // builds one glow object.
                    var built = DecalTools.SignGlow(objs.Select(o => (o.Mesh, o.World)).ToList(), toolGlow);
                    // A null mesh means the build failed, and Message carries the reason.
                    if (built.Mesh == null) SetStatus(built.Message);
                    else
                    {
                        string name = NextName("sign_glow");
                        string file = SaveGenerated(name + "_tex", built.Texture, false);
                        var mat = ToolMaterial(name, "emissive_additive_alpha", toolGlow.Colour); mat.DiffuseTexture = file; mat.EmissiveMultiplier = 2f;
                        Do("Sign Glow", () =>
                        {
                            built.Mesh.SetAllMaterial(mat.Id);
                            var go = Scene.Add(name, built.Mesh, built.Position); go.Name = name; go.Rotation = built.Rotation;
                            // The glow takes the role of the first selected object only.
                            go.Gta.NoAutoCollision = true; go.Gta.Role = objs[0].Gta.Role;
                        });
                        // The builder's message is shown on success as well.
                        SetStatus(built.Message);
                    }
                }
            }
        }

        private void ToolsVertexColours(SceneObject? cur)
        {
            // Fits four buttons in one row with three 4 px gaps: 412 px available gives 100 px per
            // button.
            float w = (ImGui.GetContentRegionAvail().X - 12f) / 4f;
            // The Vector4 only colours the button, and the value painted is the matching
            // VertexColours entry.
            if (ColourButton("Green", new Vector4(0f, 1f, 0f, 1f), w)) PaintVertexColour(VertexColours.Green);
            Theme.Tip("Everything that is not emissive.");
            ImGui.SameLine();
            if (ColourButton("Dark", new Vector4(0f, 0.55f, 0f, 1f), w)) PaintVertexColour(VertexColours.DarkGreen);
            ImGui.SameLine();
            if (ColourButton("White", Vector4.One, w)) PaintVertexColour(VertexColours.White);
            Theme.Tip("Emissive: signs, screens, ads.");
            ImGui.SameLine();
            if (ColourButton("Red", new Vector4(1f, 0f, 0f, 1f), w)) PaintVertexColour(VertexColours.Red);
            Theme.Tip("Exterior props (trees...), otherwise black in game.");

            ImGui.Separator();
            Ui.TextDisabled("Interior gradient (floor green > dark green > blue > ceiling)");
            ImGui.SetNextItemWidth(-90f);
            // Split is limited to 0.05 to 0.95 and is passed unchanged to InteriorGradient.
            ImGui.SliderFloat("Split", ref toolVcSplit, 0.05f, 0.95f);
            if (ImGui.Button("Paint gradient on selected objects", new Vector2(-1f, 0f)))
            {
                var objs = SelObjects().ToList();
                Do("Interior Gradient", () =>
                {
                    // Touch is called on each object right after its mesh is painted.
                    foreach (var o in objs) { VertexColours.InteriorGradient(o.Mesh, o.World, toolVcSplit, float.NaN, float.NaN); o.Touch(); }
                });
            }

            ImGui.SetNextItemWidth(-90f);
            ImGui.DragFloat("Sun radius", ref toolSunRadius, 0.05f, 0.1f, 20f, "%.2f m");
            if (ImGui.Button("Sun glow around selected vertices", new Vector2(-1f, 0f)))
            {
                // Needs a current object and a sub-object level. The return ends this panel's
                // drawing for the frame.
                if (cur == null || Level == SubObject.Object) { SetStatus("Select the vertices of a window or door opening (Vertex mode)."); return; }
                // The selected vertices, moved into world space, become the glow centres.
                var centres = SubSel(cur).VerticesOf(cur.Mesh, Level).Select(v => Vector3.Transform(cur.Mesh.Verts[v], cur.World)).ToList();
                // The current object is painted even when it is not part of the object selection.
                var targets = SelObjects().ToList(); if (!targets.Contains(cur)) targets.Add(cur);
                // Every target gets the same centres and radius, so the glow can also reach nearby
                // objects.
                Do("Sun Glow", () => { foreach (var o in targets) { VertexColours.SunGlow(o.Mesh, o.World, centres, toolSunRadius); o.Touch(); } });
            }
        }

        private void ToolsCollision()
        {
            ImGui.Checkbox("One box per part", ref toolColPerPart);
            ImGui.SameLine();
            ImGui.Checkbox("Oriented (turns with the prop)", ref toolColOriented);
            if (ImGui.Button("Collision boxes from selection", new Vector2(-1f, 0f)))
            {
                // Collision-only objects are left out, so existing collision never gets boxes of
                // its own.
                var objs = SelObjects().Where(o => o.GtaType != GtaObjectType.CollisionOnly).ToList();
                if (objs.Count == 0) { SetStatus("Select the objects."); return; }
                // The count is whatever the callback has added to n by the time Do returns.
                int n = 0;
                Do("Auto Collision", () =>
                {
                    foreach (var o in objs)
                    {
                        // Boxes are named cb_ plus the source name and carry over its role,
                        // interaction radius and cargen settings.
                        n += AutoCollision.Add(Scene, o.Mesh, o.World, toolColPerPart, toolColOriented, "cb_" + o.Name,
                            o.Gta.Role, o.Gta.InteractionRadius, o.Gta.CargenHeading, o.Gta.CargenExtra, o.Gta.CargenVariation);
                        // Once its boxes exist, the source is flagged NoAutoCollision.
                        o.Gta.NoAutoCollision = true;
                    }
                });
                SetStatus($"{n} collision box(es) created.");
            }
            Ui.TextDisabled("They are added to the automatic collision at export.");
        }

        private void ToolsTextures(SceneObject? cur)
        {
            Ui.TextWrapped("DDS: converts the textures of the selected objects' materials to DDS (1024, mipmaps, DXT1 opaque / DXT5 alpha and normals) named solrotix_<material>_d/_n/_s, next to the source in a dds folder, and relinks the materials.");
            if (ImGui.Button("Convert to DDS", new Vector2(-1f, 0f))) ConvertMaterialsToDds();
            ImGui.Separator();
            Ui.TextWrapped("Maps from diffuse: builds a normal map and a spec map from the diffuse of the selected objects' materials and switches them to normal_spec.");
            if (ImGui.Button("Generate normal + spec", new Vector2(-1f, 0f))) GenerateMapsFromDiffuse();
        }

        /// <summary>
        /// Collects the material ids of every selected object, removes repeats and maps them to
        /// materials. The second Distinct drops repeats if different ids lead to the same material.
        /// </summary>
        private IEnumerable<WelreTo.Core.Gta.GtaMaterial> SelectedMaterials()
            => SelObjects().SelectMany(o => UsedMaterials(o)).Distinct().Select(Scene.Material).Distinct();

        private void ConvertMaterialsToDds()
        {
            var mats = SelectedMaterials().ToList();
            if (mats.Count == 0) { SetStatus("Select objects with textured materials."); return; }
            int ok = 0, fail = 0;
            // A separate bank capped at 1024 is used for conversion, with the renderer's search
            // folders copied in.
            var bank = new TextureBank { ImageLoader = LoadImageRgba, MaxSize = 1024 };
            bank.SearchFolders.AddRange(renderer.Textures.SearchFolders);
            Do("Convert to DDS", () =>
            {
                // Each material is visited for three slots, d (diffuse), n (bump) and s (spec).
                // The slot letter picks the texture and becomes the file-name suffix.
                foreach (var m in mats) foreach (var (slot, _) in new[] { ("d", (Func<WelreTo.Core.Gta.GtaMaterial, string>)(x => x.DiffuseTexture)), ("n", x => x.BumpTexture), ("s", x => x.SpecTexture) })
                {
                    string src = slot == "d" ? m.DiffuseTexture : slot == "n" ? m.BumpTexture : m.SpecTexture;
                    // Empty slots and textures that are already DDS are skipped.
                    if (string.IsNullOrEmpty(src) || TextureBank.IsDds(src)) continue;
                    string resolved = bank.Resolve(src, out _);
                    bool found = !string.IsNullOrEmpty(resolved) && File.Exists(resolved);
                    // Checks for an earlier output: tex/wall.png in slot n is looked for as
                    // tex/dds/solrotix_<SafeName of the material>_n.dds.
                    bool ddsExists = found && File.Exists(Path.Combine(Path.GetDirectoryName(resolved)!, "dds",
                        "solrotix_" + TextureBank.SafeName(m.Name) + "_" + slot + ".dds"));
                    // The flag passed is whether the shader name contains "spec".
                    var r = bank.ConvertToDds(src, m.Name, slot, m.Shader.Contains("spec"));
                    // A new path relinks the slot and counts as converted. Without one, an
                    // existing DDS still counts as converted and an unfound source is logged and
                    // counted as failed. A found source with neither outcome is counted in neither
                    // total.
                    if (r.NewPath != null) { if (slot == "d") m.DiffuseTexture = r.NewPath; else if (slot == "n") m.BumpTexture = r.NewPath; else m.SpecTexture = r.NewPath; ok++; }
                    else if (ddsExists) { ok++; }
                    else if (!found) { Rendering.D3D.NativeDebug.Log("dds missing " + src); fail++; }
                }
            });
            // The resolve cache is cleared so the renderer looks up the relinked paths again.
            renderer.Textures.ClearResolveCache();
            SetStatus($"DDS: {ok} converted, {fail} failed.");
        }

        private void GenerateMapsFromDiffuse()
        {
            // Only diffuse paths that exist as files right now are kept, with no search through
            // folders.
            var mats = SelectedMaterials().Where(m => !string.IsNullOrEmpty(m.DiffuseTexture) && File.Exists(m.DiffuseTexture)).ToList();
            if (mats.Count == 0) { SetStatus("Select objects whose materials have a diffuse texture file."); return; }
            Do("Maps from Diffuse", () =>
            {
                foreach (var m in mats)
                {
                    if (m.DiffuseTexture.EndsWith(".dds", StringComparison.OrdinalIgnoreCase)) { SetStatus("Maps need a PNG/JPG diffuse (convert to DDS afterwards)."); continue; }
                    var img = LoadImageRgba(m.DiffuseTexture);
                    // Each side is capped at 1024 on its own, so 2048x512 becomes 1024x512.
                    if (img.Width > 1024 || img.Height > 1024) img = img.Resize(Math.Min(1024, img.Width), Math.Min(1024, img.Height));
                    var height = ProcTextures.HeightFromDiffuse(img, CarSpotHeight, false);
                    var normal = ProcTextures.NormalFromHeight(height, img.Width, img.Height, 4f);
                    var spec = ProcTextures.SpecFromDiffuse(img, 1.2f);
                    string baseName = TextureBank.SafeName(m.Name);
                    m.BumpTexture = SaveGenerated("solrotix_" + baseName + "_n", normal, true);
                    m.SpecTexture = SaveGenerated("solrotix_" + baseName + "_s", spec, false);
                    // Only default, spec and normal shaders are switched. Other shaders still get
                    // the new maps but keep their shader.
                    if (m.Shader is "default" or "spec" or "normal") m.Shader = "normal_spec";
                }
            });
            SetStatus($"Normal and spec maps generated for {mats.Count} material(s).");
        }

        private static string TripoFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Landenor", "tripo");
        private string TripoKey => SecretStore.Unprotect(Settings.TripoKey);
        private WelreTo.Core.Tripo.TripoClient NewTripoClient()
            => new WelreTo.Core.Tripo.TripoClient(TripoKey, Environment.GetEnvironmentVariable("LANDENOR_TRIPO_URL") is { Length: > 0 } u
                ? u : Settings.TripoChina ? "https://openapi.tripo3d.com" : "https://openapi.tripo3d.ai", null);

        /// <summary>
        /// Opens the address through the shell. Any exception is swallowed, so a failed launch does
        /// nothing.
        /// </summary>
        private static void OpenUrl(string url) { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }); } catch { } }

        private void TripoLinkButton()
        {
            ImGui.PushStyleColor(ImGuiCol.Button, new Vector4(0.42f, 0.25f, 0.62f, 1f));
            ImGui.PushStyleColor(ImGuiCol.ButtonHovered, new Vector4(0.52f, 0.32f, 0.74f, 1f));
            if (ImGui.Button("Get Tripo  (AI 3D models)", new Vector2(-1f, 26f))) OpenUrl(TripoLink);
            // Pops exactly the two colours pushed above, so the button styling does not leak into
            // later widgets.
            ImGui.PopStyleColor(2);
            Theme.Tip("Opens Tripo in your browser. Signing up with this link supports Landenor (it stays free).");
        }
    }
}
