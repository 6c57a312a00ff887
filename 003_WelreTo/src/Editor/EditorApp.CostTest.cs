/*
 * Measures the frame-rate cost of map rendering features by sampling frames with each feature
 * switched off in turn. RunCostTest runs CostTest_Step once for a baseline and then once per
 * change, passing its yields through, so a coroutine runner must advance it. Each step waits,
 * counts resumptions over a sample window, and adds one formatted row to the caller's rows list.
 * Settings and renderer flags are changed between steps and put back afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using WelreTo.Core.Addons;
using WelreTo.Core.Scenes;

namespace WelreTo.Editor
{
    public sealed partial class EditorApp : IDisposable, IAddonHost
    {
        /// <summary>
        /// Walks one step of a cost sweep: waits for the state to settle, then counts
        /// rendered frames over the sample window and logs the resulting frame rate.
        /// </summary>
        private System.Collections.Generic.IEnumerable<object> CostTest_Step(
                        Camera cam,
            System.Collections.Generic.List<string> rows,
            string label)
        {
            // Waiting first keeps the frames right after the previous setting change out of the
            // sample.
            yield return Co.WaitForSeconds(MapDebug100ColCleanupDelaySec);
            var sw = Stopwatch.StartNew();
            int frames = 0;
            // Each null yield is one resumption by the runner, and frames counts those
            // resumptions.
            while (sw.ElapsedMilliseconds < MapDebug100ColDwellMs)
            {
                yield return null;
                ++frames;
            }

            // Elapsed is read after the loop, so it covers the whole sample window. For example,
            // 90 frames over 1.5 s gives fps=60.0. The label is left-aligned in 32 characters and
            // the rate is padded to 8 with one decimal.
            string line = $"  {label,-32} fps={frames / sw.Elapsed.TotalSeconds,8:0.0}";
            CmdBus.Log(line);
            rows.Add(line);
        }

        /// <summary>
        /// Runs each toggle off for one sample window, then restores the prior state.
        /// </summary>
        private System.Collections.Generic.IEnumerable<object> RunCostTest(Camera cam,
            System.Collections.Generic.List<string> rows)
        {
            // The unchanged baseline comes first so the later rows can be compared with it.
            foreach (var x in this.CostTest_Step(cam, rows, "as is")) yield return x;

            // Each block saves a flag, clears it for one step and restores it before the next
            // block, so only one feature is off in any sample.
            bool wasShadows = Settings.SunShadows;
            Settings.SunShadows = false;
            var a = this.CostTest_Step(cam, rows, "no sun shadows"); foreach (var x in a) yield return x;
            Settings.SunShadows = wasShadows;

            bool wasOcclusion = Settings.MapOcclusion;
            Settings.MapOcclusion = false;
            foreach (var x in this.CostTest_Step(cam, rows, "no occlusion")) yield return x;
            Settings.MapOcclusion = wasOcclusion;

            bool wasBloom = Settings.MapBloom;
            Settings.MapBloom = false;
            foreach (var x in this.CostTest_Step(cam, rows, "no glow")) yield return x;
            Settings.MapBloom = wasBloom;

            bool wasClouds = Settings.MapClouds;
            Settings.MapClouds = false;
            var b = this.CostTest_Step(cam, rows, "no clouds"); foreach (var x in b) yield return x;
            Settings.MapClouds = wasClouds;

            bool wasWater = Settings.MapWater;
            Settings.MapWater = false;
            var c = this.CostTest_Step(cam, rows, "no water"); foreach (var x in c) yield return x;
            Settings.MapWater = wasWater;

            // Relief is switched on the renderer rather than in Settings.
            bool wasParallax = renderer.Parallax;
            this.renderer.Parallax = false;
            var e = this.CostTest_Step(cam, rows, "no relief"); foreach (var x in e) yield return x;
            this.renderer.Parallax = wasParallax;

            bool wasHdr = Settings.MapHdr;
            Settings.MapHdr = false;
            var f = this.CostTest_Step(cam, rows, "no HDR"); foreach (var x in f) yield return x;
            Settings.MapHdr = wasHdr;

            bool wasNrLook = Settings.MapNrLook;
            Settings.MapNrLook = false;
            var h = this.CostTest_Step(cam, rows, "old lighting"); foreach (var x in h) yield return x;
            Settings.MapNrLook = wasNrLook;

            this.WorldDrawOff = true;
            var g = this.CostTest_Step(cam, rows, "world not drawn (editable maps only)"); foreach (var x in g) yield return x;
            this.WorldDrawOff = false;

            // Both distances are saved together because the last three steps change them and only
            // the final lines restore both.
            float wasViewDist = Settings.MapViewDistance;
            float wasShadowDist = Settings.MapShadowDistance;
            Settings.MapViewDistance = 1f;
            foreach (var x in this.CostTest_Step(cam, rows, "view distance x1")) yield return x;
            Settings.MapViewDistance = wasViewDist;

            // This shadow distance stays in effect until the next step overwrites it.
            Settings.MapShadowDistance = 500f;
            var i3 = this.CostTest_Step(cam, rows, "shadows 500 m"); foreach (var x in i3) yield return x;

            Settings.MapViewDistance = CarSpotHeight;
            Settings.MapShadowDistance = MaxFlySpeed;
            var i4 = this.CostTest_Step(cam, rows, "view x1.5 + shadows 600 m"); foreach (var x in i4) yield return x;

            Settings.MapViewDistance = wasViewDist;
            Settings.MapShadowDistance = wasShadowDist;
        }
    }
}
