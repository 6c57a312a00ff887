namespace WelreTo.Editor;

/// <summary>What a viewport's camera looks along: one of the six axis views, the free
/// perspective view, or an orthographic view the user turned away from an axis.</summary>
public enum ViewKind
{
    Perspective,
    User,
    Top,
    Bottom,
    Front,
    Back,
    Left,
    Right,
}
