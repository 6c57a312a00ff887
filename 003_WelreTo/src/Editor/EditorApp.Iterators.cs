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
    private sealed partial class anh
    {
        private int jvt;
        private object jvu;
        private int jvv;
        public EditorApp jvw;
        private SnapTestLocals jvx;
        private SceneObject jvy, jvz, jwa;
        private int jwb;
        private Vector3 jwc, jwd, jwe, jwg, jwk, jwl, jwm, jwn, jwo, jwq, jwr, jwu, jww, jwx, jwy;
        private bool jwf, jwh, jwi, jwj;
        private int jwp, jxa, jxb;
        private Viewport jws;
        private Vector2 jwt;
        private float jwv;
        private Tool jwz;
        private IEnumerator<object> jxc;

        [DebuggerHidden]
        public anh(int state)
        {
            jvt = state;
            jvv = Environment.CurrentManagedThreadId;
        }

        [DebuggerHidden]
        void IDisposable.Dispose()
        {
            // A nested drag left suspended is cleaned up by the helper of its step.
            switch (jvt)
            {
                case -3: case 20: jxd(); break;
                case -4: case 22: jxe(); break;
                case -5: case 24: jxf(); break;
            }
            jvx = null; jxc = null;
            jvt = -2;
        }

        /// <summary>The world position of one of an object's vertices.</summary>
        private static Vector3 bpk(SceneObject o, int i) => Vector3.Transform(o.Mesh.Verts[i], o.World);

        /// <summary>The two vertices of one of an object's top edges (the first edge of its highest face).</summary>
        private static int[] bpl(SceneObject o)
        {
            var f = o.Mesh.Faces.OrderByDescending(ff => ff.V.Average(v => bpk(o, v).Z)).First();
            return new[] { f.V[0], f.V[1] };
        }

        /// <summary>The world centre of an object's highest face.</summary>
        private static Vector3 bpm(SceneObject o)
        {
            var f = o.Mesh.Faces.OrderByDescending(ff => ff.V.Average(v => bpk(o, v).Z)).First();
            Vector3 s = Vector3.Zero;
            foreach (int v in f.V) s += bpk(o, v);
            return s / f.V.Length;
        }
    }

    // The forge test (weapon, vehicle and ped resources).
    sealed partial class aka
    {
        private int inu;
        private object inv;
        private int inx;
        public EditorApp iny;
        public string inz;
        private string gtaFolder;
        private ForgeTestLocals ioa;

        [DebuggerHidden]
        public aka(int state)
        {
            inu = state;
            inx = Environment.CurrentManagedThreadId;
        }

        [DebuggerHidden]
        void IDisposable.Dispose()
        {
            ioa = null;
            inu = -2;
        }
    }

    // The asset-browser test: the enumerator plumbing of its iterator.
    private sealed partial class ais
    {
        object IEnumerator.Current { [DebuggerHidden] get => hxc; }

        [DebuggerHidden]
        void IEnumerator.Reset() => throw new NotSupportedException();

        [DebuggerHidden]
        IEnumerator<object> IEnumerable<object>.GetEnumerator()
        {
            ais r;
            if (hxb == -2 && hxd == Environment.CurrentManagedThreadId) { hxb = 0; r = this; }
            else r = new ais(0) { hxe = hxe };
            return r;
        }

        [DebuggerHidden]
        IEnumerator IEnumerable.GetEnumerator() => ((IEnumerable<object>)this).GetEnumerator();
    }

    // Two iterator classes whose bodies are not among the EditorApp files: nothing creates them,
    // and an instance ends at once. Their cleanup helpers end the run and release what a step
    // held.
    sealed partial class akq
    {
        object IEnumerator<object>.Current { [DebuggerHidden] get => isx; }
        object IEnumerator.Current { [DebuggerHidden] get => isx; }
        bool IEnumerator.MoveNext() { isw = -1; return false; }
        [DebuggerHidden]
        void IEnumerator.Reset() => throw new NotSupportedException();

        [DebuggerHidden]
        IEnumerator<object> IEnumerable<object>.GetEnumerator()
        {
            akq r;
            if (isw == -2 && isy == Environment.CurrentManagedThreadId) { isw = 0; r = this; }
            else r = new akq(0) { isz = isz };
            r.cam = ita; r.rows = itb;
            return r;
        }

        [DebuggerHidden]
        IEnumerator IEnumerable.GetEnumerator() => ((IEnumerable<object>)this).GetEnumerator();

        private void End() { isw = -1; itn?.Dispose(); itn = null; }
        private void ito() => End();
        private void itp() => End();
        private void itq() => End();
        private void itr() => End();
        private void its() => End();
        private void itt() => End();
        private void itu() => End();
        private void itv() => End();
        private void itw() => End();
        private void itx() => End();
        private void ity() => End();
        private void itz() => End();
        private void iua() => End();
    }

    private sealed partial class ant
    {
        object IEnumerator<object>.Current { [DebuggerHidden] get => kbu; }
        object IEnumerator.Current { [DebuggerHidden] get => kbu; }
        bool IEnumerator.MoveNext() { kbt = -1; return false; }
        [DebuggerHidden]
        void IEnumerator.Reset() => throw new NotSupportedException();

        [DebuggerHidden]
        IEnumerator<object> IEnumerable<object>.GetEnumerator()
        {
            ant r;
            if (kbt == -2 && kbv == Environment.CurrentManagedThreadId) { kbt = 0; r = this; }
            else r = new ant(0) { kbw = kbw };
            r.vp = kbx;
            return r;
        }

        [DebuggerHidden]
        IEnumerator IEnumerable.GetEnumerator() => ((IEnumerable<object>)this).GetEnumerator();

        private void End() { kbt = -1; kcd?.Dispose(); kcd = null; }
        private void kcm() => End();
        private void kcn() => End();
        private void kco() => End();
        private void kcp() => End();
        private void kcq() => End();
        private void kcr() => End();
    }

    // The interior pass's shared locals: the editor, the layout and brief, and the materials
    // chosen per room.
    private sealed partial class afy
    {
        public EditorApp hqq;
        public WelreTo.Core.Tools.Interior.InteriorLayoutResult lay;
        public WelreTo.Core.Tools.Interior.InteriorBrief brief;
        public Dictionary<string, int[]> mats;
    }

    // The shop-front builder's shared locals: the faces of each band and the cap's start positions.
    private sealed partial class yw
    {
        public HashSet<int> upper, shop, roofF, cornice;
        public Vector3[] capV0;
        private Func<int, float> gwm;
    }
}

// The self-tests whose iterator classes are above and in the EditorApp files: each method hands
// out a fresh enumerable (state -2) bound to this editor and its arguments.
public sealed partial class EditorApp
{
    private IEnumerable<object> ApiTest() => new aiq(-2) { hwv = this };
    private IEnumerable<object> AssetTest() => new ais(-2) { hxe = this };
    private IEnumerable<object> ForgeTest() => new aka(-2) { iny = this, inz = SelfTestArgs.ElementAtOrDefault(0) };
    private IEnumerable<object> YdrImportTest() => new akj(-2) { iqk = this, iql = SelfTestArgs.ElementAtOrDefault(1) };
    private IEnumerable<object> SnapsCloneIsolateTest() => new anh(-2) { jvw = this };
    private IEnumerable<object> SplatToolsTest() => new anj(-2) { jxt = this };
    private IEnumerable<object> TerrainPaintTest() => new anr(-2) { kbh = this };
}
