/*
 * Measures GPU time between Begin and End using four slots, each holding a disjoint query and two
 * timestamps, so results are read frames later without stalling. Each frame calls Begin and then
 * End once on the same context. End advances the frame and polls the other slots, and Ms keeps a
 * smoothed millisecond figure updated only from ready, non-disjoint results.
 */
using SharpDX.Direct3D11;

namespace WelreTo.Rendering;

/// <summary>Disjoint + timestamp query pairs for GPU pass timing, 4-frame ring.</summary>
public sealed class GpuTimer : IDisposable
{
    private readonly Query[] disjoint = new Query[4], t0 = new Query[4], t1 = new Query[4];
    private readonly bool[] pending = new bool[4];
    private int frame;
    public double Ms;

    public GpuTimer(Device device)
    {
        for (int i = 0; i < 4; i++)
        {
            disjoint[i] = new Query(device, new QueryDescription { Type = QueryType.TimestampDisjoint });
            t0[i] = new Query(device, new QueryDescription { Type = QueryType.Timestamp });
            t1[i] = new Query(device, new QueryDescription { Type = QueryType.Timestamp });
        }
    }

    public void Begin(DeviceContext ctx)
    {
        int i = frame % 4;
        // If the GPU still hasn't finished this slot from four frames earlier, Read leaves it
        // pending, and the slot is reissued anyway, which drops that sample.
        if (pending[i]) Read(ctx, i);
        ctx.Begin(disjoint[i]);
        ctx.End(t0[i]);
    }

    public void End(DeviceContext ctx)
    {
        int i = frame % 4;
        ctx.End(t1[i]);
        ctx.End(disjoint[i]);
        pending[i] = true;
        frame++;
        for (int k = 1; k < 4; k++)
        {
            // After the increment, this polls every slot except the one the next Begin will use;
            // for example, when frame becomes 5 it polls slots 2, 3 and 0.
            int j = (frame + k) % 4;
            if (pending[j]) Read(ctx, j);
        }
    }

    private void Read(DeviceContext ctx, int i)
    {
        // With DoNotFlush, GetData returns false while data isn't ready, so the slot stays pending
        // for a later poll.
        if (!ctx.GetData(disjoint[i], AsynchronousFlags.DoNotFlush, out SharpDX.Direct3D11.QueryDataTimestampDisjoint disj)) return;
        if (!ctx.GetData(t0[i], AsynchronousFlags.DoNotFlush, out long a) || !ctx.GetData(t1[i], AsynchronousFlags.DoNotFlush, out long b)) return;
        pending[i] = false;
        // A disjoint interval or zero frequency makes the ticks unusable, so the slot is cleared
        // but Ms is left unchanged.
        if (disj.Disjoint || disj.Frequency == 0) return;
        // Converts ticks to milliseconds; for example, 2,000,000 ticks at 1,000,000,000 Hz gives 2
        // ms.
        double ms = (b - a) * 1000.0 / disj.Frequency;
        // The first sample seeds Ms directly, and later ones blend 80/20; for example, Ms 2 and a
        // new 4 gives 2.4.
        Ms = Ms <= 0 ? ms : Ms * 0.8 + ms * 0.2;
    }

    public void Dispose()
    {
        foreach (var q in disjoint.Concat(t0).Concat(t1)) q?.Dispose();
    }
}
