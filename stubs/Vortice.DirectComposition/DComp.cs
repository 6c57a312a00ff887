// Stand-in for Vortice.DirectComposition, the DirectComposition API: a device's API, not served here.
// A plain stand-in with only the members NodeRunner.Render calls. It has no composition engine:
// creating a device fails as a missing dcomp.dll does, so the callers fall back to an opaque window
// swap chain, and nothing else in it can be reached.
using SharpGen.Runtime;
using Vortice.DXGI;

namespace Vortice.DirectComposition;

public static class DComp
{
    public static T DCompositionCreateDevice<T>(IDXGIDevice dxgiDevice) where T : IDCompositionDevice =>
        throw new DllNotFoundException("No DirectComposition: Vortice.DirectComposition is a stand-in here.");
}

public class IDCompositionDevice : IDisposable
{
    private protected IDCompositionDevice() { }

    public Result CreateTargetForHwnd(nint hwnd, bool topmost, out IDCompositionTarget target) =>
        throw new NotSupportedException();

    public Result CreateVisual(out IDCompositionVisual visual) => throw new NotSupportedException();

    public Result Commit() => throw new NotSupportedException();

    public void Dispose() { }
}

public sealed class IDCompositionTarget : IDisposable
{
    private IDCompositionTarget() { }

    public Result SetRoot(IDCompositionVisual? visual) => throw new NotSupportedException();

    public void Dispose() { }
}

public sealed class IDCompositionVisual : IDisposable
{
    private IDCompositionVisual() { }

    /// <summary>What the visual shows: a swap chain made for composition.</summary>
    public Result SetContent(ComObject? content) => throw new NotSupportedException();

    public void Dispose() { }
}
