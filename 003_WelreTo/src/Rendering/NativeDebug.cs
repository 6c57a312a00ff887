namespace WelreTo.Rendering.D3D;

/// <summary>Notes for the debugger's output window, next to the device's own messages.</summary>
static class NativeDebug
{
    public static void Log(string message) => System.Diagnostics.Debug.WriteLine("[Landenor] " + message);
}
