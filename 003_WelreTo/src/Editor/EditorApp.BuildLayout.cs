/*
 * Gathers local helpers that turn layout-plan corners and directions into the building's own
 * frame, flipping across the footprint first and then turning to the side the building faces.
 * Cover measures a rotated rectangle against the analysis in that frame, and PickRoomFor moves a
 * fitting requested room, or a made-up fallback, onto the annex.
 */
using System.Net.Http;
using System.Net.Sockets;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Json;
using ImGuiNET;
using WelreTo.Core.Gta.Map;
using WelreTo.Core.Gta;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using Forms = System.Windows.Forms;
using WelreTo.Core.Addons;
using WelreTo.Core.Gta.Check;
using WelreTo.Core.Gta.Export;
using WelreTo.Core.Paint;
using WelreTo.Core.Tools;
using WelreTo.Core.Tools.Interior;
using WelreTo.UI;
using Python.Runtime;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using SharpDX.Mathematics.Interop;
using WelreTo.Core;
using static ImGuiNET.ImGuiCol;
using Device = SharpDX.Direct3D11.Device;

namespace WelreTo.Editor;

// The WelreTo editor process itself
public sealed partial class EditorApp : IDisposable, IAddonHost
{
    void BuildLayout(InteriorBrief brief, System.Numerics.Vector2? footprint, int side,
        System.Numerics.Vector2 bsize, BuildingAnalysis an0, bool mirrorY)
    {
        // Turning or flipping can swap which corner is smaller, so both ends are shifted by
        // RectMin and put back into min/max order before measuring.
        float Cover(int level, Vector2 a, Vector2 b, bool mir)
        {
            var pl = Rot(a, mir) + an0.RectMin;
            var pw = Rot(b, mir) + an0.RectMin;
            return an0.CoverOf(level, Vector2.Min(pl, pw), Vector2.Max(pl, pw));
        }
        // Which requested room lands on the annex:
        // hand the one whose size matches.
        RoomRequest? PickRoomFor(InteriorBrief from, bool upstairs)
        {
            // For a 3×5 annex, annexMin is 3 and area is 15: a kitchen fails the 4.7 check, and a
            // 14-unit room beats an 18-unit one.
            var asz = an0.AnnexMax - an0.AnnexMin;
            var annexMin = MathF.Min(asz.X, asz.Y);
            var area = asz.X * asz.Y;
            var pick = from.Rooms.Skip(1)   // room 0 is never handed out
                .Where(r => annexMin >= InteriorLayout.MinWidthFor(r.Type) - 0.05f
                         && (r.Type != "kitchen" || annexMin >= 4.7f))
                .OrderBy(r => MathF.Abs(r.EffectiveArea - area)).FirstOrDefault();
            // The match is removed from the caller's brief so it is not placed a second time.
            if (pick != null) { from.Rooms.Remove(pick); return pick; }
            bool narrow = annexMin < 2.7f;      // can't hold a bedroom
            // Downstairs falls back to dining unless the annex is narrow or a dining room is
            // already requested.
            if (!upstairs)
                return new() { Name = (narrow || from.Rooms.Any(x => x.Type == "dining")) ? "storage" : "dining",
                               Type = (narrow || from.Rooms.Any(x => x.Type == "dining")) ? "storage" : "dining" };
            return new() { Name = narrow ? "closet" : "bedroom", Type = narrow ? "closet" : "bedroom" };
        }

        // corner turned to the side the building faces
        Vector2 Rot(Vector2 p, bool mir)
        {
            // With no footprint, the flip reflects about zero.
            if (mir) p = new(p.X, (footprint?.Y ?? 0f) - p.Y); // flip across the footprint
            // For side 1 with bsize.X of 10, (2,3) becomes (8,3).
            return side switch
            {
                1 => new(bsize.X - p.X, p.Y),
                2 => new(p.Y, p.X),
                3 => new(p.Y, bsize.Y - p.X),
                _ => p
            };
        }
        Vector2 Corner(Vector2 p) => Rot(p, mirrorY);

        // Same direction, seen from the model's own side;
        // the reflection goes before the turn
        Vector2 XzOf(Vector2 v)
        {
            // Directions have no origin, so this only swaps axes and flips signs. For side 3,
            // (1,0) becomes (0,-1).
            if (mirrorY) v = new(v.X, -v.Y);
            return side switch
            {
                1 => new(-v.X, v.Y),
                2 or 3 => new(v.Y, side == 3 ? -v.X : v.X),
                _ => v
            };
        }
    }
}
