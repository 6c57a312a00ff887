namespace WelreTo.Core.Modifiers;

/// <summary>Opening outline shape — the closed outline in flat plane coords
/// that the opening rectangle cuts.</summary>
public enum OpeningShape
{
    Rectangle = 0,
    /// <summary>
    /// Values are fixed integers; renumbering would break stored shapes.
    /// </summary>
    Arch = 1,   // rect + rounded top (3 to 96 segments)
    Gothic = 2, // lancet: peaked, rise = width*√3/2, apex at the top
    Segmental = 3, // rect + shallow circular-arc top
    Circle = 4, // ellipse inscribed in the rect
    Rect = Rectangle,
    FlatArch = Segmental, Round = Circle, GothicArch = Gothic,
}
