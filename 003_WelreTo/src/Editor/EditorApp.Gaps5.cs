namespace WelreTo.Editor;

public sealed partial class EditorApp
{
    /// <summary>A held shot for the tutorial films: the active view's camera orbits by
    /// <paramref name="speed"/> each frame for <paramref name="frames"/> frames.</summary>
    private IEnumerable<object> OrbitShot(int frames, float speed)
    {
        for (int i = 0; i < frames; i++)
        {
            Viewports[ActiveViewport].Camera.Orbit(speed, 0f);
            yield return Frames(1);
        }
    }
}
