using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Numerics;
using WelreTo.Core.Gta.Library;
using WelreTo.Core.Scenes;

namespace WelreTo.Editor;

// The members that the self-tests' iterator classes declare in their other parts: their state,
// the captured editor and locals, and the enumerator plumbing every iterator has (state -2 is a
// fresh enumerable, -1 running or finished, 0 and up a step to resume).
public sealed partial class EditorApp
{
    // The snapping test: drags box A onto B's corner, edge, face and side.
    private sealed partial class SnapsCloneIsolateIterator
    {
        private int state;
        private object current;
        private int initialThreadId;
        public EditorApp app;
        private SnapTestLocals locals;
        private SceneObject box, sphere, cylinder;
        private int cornerIndexA;
        private Vector3 cornerPosA, cornerPosB, startA, axisStartA, edgeStartA, minB, maxB, sidePoint, sideDir, arrowStart, arrowTarget, eyeStart, eyeAfterUp, eyeAfterSide, eyeAfterLook;
        private bool fromCorner, pointShown, pressNoGrab, grabbedOnDrag;
        private int arrowAxis, menuOpensBefore, step;
        private Viewport view;
        private Vector2 viewCentre;
        private float yawStart;
        private Tool toolBefore;
        private IEnumerator<object> nested;

        [DebuggerHidden]
        public SnapsCloneIsolateIterator(int state)
        {
            this.state = state;
            initialThreadId = Environment.CurrentManagedThreadId;
        }

        [DebuggerHidden]
        void IDisposable.Dispose()
        {
            // A nested drag left suspended is cleaned up by the helper of its step.
            switch (state)
            {
                case -3: case 20: EndEdgeDrag(); break;
                case -4: case 22: EndFaceDrag(); break;
                case -5: case 24: EndSideDrag(); break;
            }
            locals = null; nested = null;
            state = -2;
        }

        /// <summary>The world position of one of an object's vertices.</summary>
        private static Vector3 VertexWorld(SceneObject o, int i) => Vector3.Transform(o.Mesh.Verts[i], o.World);

        /// <summary>The two vertices of one of an object's top edges (the first edge of its highest face).</summary>
        private static int[] TopEdge(SceneObject o)
        {
            var f = o.Mesh.Faces.OrderByDescending(ff => ff.V.Average(v => VertexWorld(o, v).Z)).First();
            return new[] { f.V[0], f.V[1] };
        }

        /// <summary>The world centre of an object's highest face.</summary>
        private static Vector3 TopFaceCentre(SceneObject o)
        {
            var f = o.Mesh.Faces.OrderByDescending(ff => ff.V.Average(v => VertexWorld(o, v).Z)).First();
            Vector3 s = Vector3.Zero;
            foreach (int v in f.V) s += VertexWorld(o, v);
            return s / f.V.Length;
        }
    }

    // The forge test (weapon, vehicle and ped resources).
    sealed partial class ForgeTestIterator
    {
        private int state;
        private object current;
        private int initialThreadId;
        public EditorApp app;
        public string gtaFolderParam;
        private string gtaFolder;
        private ForgeTestLocals locals;

        [DebuggerHidden]
        public ForgeTestIterator(int state)
        {
            this.state = state;
            initialThreadId = Environment.CurrentManagedThreadId;
        }

        [DebuggerHidden]
        void IDisposable.Dispose()
        {
            locals = null;
            state = -2;
        }
    }

    // The asset-browser test: the enumerator plumbing of its iterator.
    private sealed partial class AssetTestIterator
    {
        object IEnumerator.Current { [DebuggerHidden] get => current; }

        [DebuggerHidden]
        void IEnumerator.Reset() => throw new NotSupportedException();

        [DebuggerHidden]
        IEnumerator<object> IEnumerable<object>.GetEnumerator()
        {
            AssetTestIterator r;
            if (state == -2 && initialThreadId == Environment.CurrentManagedThreadId) { state = 0; r = this; }
            else r = new AssetTestIterator(0) { app = app };
            return r;
        }

        [DebuggerHidden]
        IEnumerator IEnumerable.GetEnumerator() => ((IEnumerable<object>)this).GetEnumerator();
    }

    // Two iterator classes whose bodies are not among the EditorApp files: nothing creates them,
    // and an instance ends at once. Their cleanup helpers end the run and release what a step
    // held.
    sealed partial class CarFitTestIterator
    {
        object IEnumerator<object>.Current { [DebuggerHidden] get => current; }
        object IEnumerator.Current { [DebuggerHidden] get => current; }
        bool IEnumerator.MoveNext() { state = -1; return false; }
        [DebuggerHidden]
        void IEnumerator.Reset() => throw new NotSupportedException();

        [DebuggerHidden]
        IEnumerator<object> IEnumerable<object>.GetEnumerator()
        {
            CarFitTestIterator r;
            if (state == -2 && initialThreadId == Environment.CurrentManagedThreadId) { state = 0; r = this; }
            else r = new CarFitTestIterator(0) { app = app };
            r.cam = camParam; r.rows = rowsParam;
            return r;
        }

        [DebuggerHidden]
        IEnumerator IEnumerable.GetEnumerator() => ((IEnumerable<object>)this).GetEnumerator();

        private void End() { state = -1; nested?.Dispose(); nested = null; }
        private void EndStep1() => End();
        private void EndStep2() => End();
        private void EndStep3() => End();
        private void EndStep4() => End();
        private void EndStep5() => End();
        private void EndStep6() => End();
        private void EndStep7() => End();
        private void EndStep8() => End();
        private void EndStep9() => End();
        private void EndStep10() => End();
        private void EndStep11() => End();
        private void EndStep12() => End();
        private void EndStep13() => End();
    }

    private sealed partial class MaterialTestIterator
    {
        object IEnumerator<object>.Current { [DebuggerHidden] get => current; }
        object IEnumerator.Current { [DebuggerHidden] get => current; }
        bool IEnumerator.MoveNext() { state = -1; return false; }
        [DebuggerHidden]
        void IEnumerator.Reset() => throw new NotSupportedException();

        [DebuggerHidden]
        IEnumerator<object> IEnumerable<object>.GetEnumerator()
        {
            MaterialTestIterator r;
            if (state == -2 && initialThreadId == Environment.CurrentManagedThreadId) { state = 0; r = this; }
            else r = new MaterialTestIterator(0) { app = app };
            r.vp = vpParam;
            return r;
        }

        [DebuggerHidden]
        IEnumerator IEnumerable.GetEnumerator() => ((IEnumerable<object>)this).GetEnumerator();

        private void End() { state = -1; nested?.Dispose(); nested = null; }
        private void EndStep2() => End();
        private void EndStep3() => End();
        private void EndStep4() => End();
        private void EndStep5() => End();
        private void EndStep7() => End();
        private void EndStep10() => End();
    }

    // The interior pass's shared locals: the editor, the layout and brief, and the materials
    // chosen per room.
    private sealed partial class InteriorPassLocals
    {
        public EditorApp app;
        public WelreTo.Core.Tools.Interior.InteriorLayoutResult lay;
        public WelreTo.Core.Tools.Interior.InteriorBrief brief;
        public Dictionary<string, int[]> mats;
    }

    // The shop-front builder's shared locals: the faces of each band and the cap's start positions.
    private sealed partial class ShopFrontBands
    {
        public HashSet<int> upper, shop, roofF, cornice;
        public Vector3[] capV0;
        private Func<int, float> capBaseZDelegate;
    }
}

// The self-tests whose iterator classes are above and in the EditorApp files: each method hands
// out a fresh enumerable (state -2) bound to this editor and its arguments.
public sealed partial class EditorApp
{
    private IEnumerable<object> ApiTest() => new ApiTestIterator(-2) { app = this };
    private IEnumerable<object> AssetTest() => new AssetTestIterator(-2) { app = this };
    private IEnumerable<object> ForgeTest() => new ForgeTestIterator(-2) { app = this, gtaFolderParam = SelfTestArgs.ElementAtOrDefault(0) };
    private IEnumerable<object> YdrImportTest() => new YdrImportTestIterator(-2) { app = this, ydrParam = SelfTestArgs.ElementAtOrDefault(1) };
    private IEnumerable<object> SnapsCloneIsolateTest() => new SnapsCloneIsolateIterator(-2) { app = this };
    private IEnumerable<object> SplatToolsTest() => new SplatToolsIterator(-2) { app = this };
    private IEnumerable<object> TerrainPaintTest() => new TerrainPaintIterator(-2) { app = this };
}
