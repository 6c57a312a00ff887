using WelreTo.Core.Addons;

namespace WelreTo.Editor;

/// <summary>Names a scripted self-test.</summary>
[AttributeUsage(AttributeTargets.Method)]
internal sealed class TestAttribute(string name) : Attribute
{
    public string Name { get; } = name;
}

public sealed partial class EditorApp
{
    /// <summary>Stops the API server and the map engine and frees what the editor holds on the
    /// graphics card.</summary>
    public void Dispose()
    {
        try { Api.Dispose(); } catch { }
        try { charViewer?.Dispose(); } catch { }
        charViewer = null;
        try { mapEngine?.Dispose(); } catch { }
        mapEngine = null;
        foreach (var a in addons.Where(a => a.Registered)) { try { a.Instance.Unregister(); } catch { } }
        lampsR?.Dispose(); lampsR = null;
        gameWater?.Dispose(); gameWater = null;
        previewRt?.Dispose(); previewRt = null;
        wires.Dispose();
        lines?.Dispose();
        renderer?.Dispose();
    }
}
