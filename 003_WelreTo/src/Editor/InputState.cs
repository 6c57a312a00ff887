using System.Collections.Generic;
using System.Numerics;
using System.Windows.Forms;

namespace WelreTo.Editor;

/// <summary>
/// The mouse and keyboard as the viewports read them. The window hands its events in as they
/// come; <see cref="BeginFrame"/> turns what arrived since the last frame into this frame's
/// presses, releases, wheel turn, movement and typed characters.
/// </summary>
public sealed class InputState
{
    private MouseButtons down, pendingPressed, pendingReleased, pressed, released;
    private float pendingWheel;
    private Vector2 lastFrameMouse;
    private bool pendingDouble;
    private readonly List<char> pendingChars = new();
    private DateTime lastClick = DateTime.MinValue;
    private Vector2 lastClickAt;
    private MouseButtons lastClickButton;

    /// <summary>The mouse in window pixels.</summary>
    public Vector2 Mouse { get; private set; }
    /// <summary>How far the mouse moved since the last frame.</summary>
    public Vector2 MouseDelta { get; private set; }
    /// <summary>Wheel notches turned since the last frame (positive away from the user).</summary>
    public float Wheel { get; private set; }
    /// <summary>This frame's press was the second click of a double click.</summary>
    public bool DoubleClick { get; private set; }
    public bool Ctrl { get; private set; }
    public bool Shift { get; private set; }
    public bool Alt { get; private set; }
    /// <summary>Characters typed since the last frame.</summary>
    public List<char> Chars { get; } = new();

    public bool Down(MouseButtons b) => (down & b) != 0;
    public bool Pressed(MouseButtons b) => (pressed & b) != 0;
    public bool Released(MouseButtons b) => (released & b) != 0;

    public void BeginFrame()
    {
        pressed = pendingPressed; released = pendingReleased;
        pendingPressed = pendingReleased = MouseButtons.None;
        Wheel = pendingWheel; pendingWheel = 0;
        DoubleClick = pendingDouble; pendingDouble = false;
        MouseDelta = Mouse - lastFrameMouse;
        lastFrameMouse = Mouse;
        Chars.Clear(); Chars.AddRange(pendingChars); pendingChars.Clear();
    }

    public void MouseDown(MouseEventArgs e)
    {
        Mouse = new Vector2(e.X, e.Y);
        down |= e.Button; pendingPressed |= e.Button;
        // A second press of the same button within the system's time and a few pixels is a
        // double click.
        var now = DateTime.UtcNow;
        pendingDouble = e.Button == lastClickButton && (now - lastClick).TotalMilliseconds <= SystemInformation.DoubleClickTime
            && Vector2.Distance(Mouse, lastClickAt) <= 4f;
        lastClick = pendingDouble ? DateTime.MinValue : now;
        lastClickAt = Mouse; lastClickButton = e.Button;
    }

    public void MouseUp(MouseEventArgs e)
    {
        Mouse = new Vector2(e.X, e.Y);
        down &= ~e.Button; pendingReleased |= e.Button;
    }

    public void MouseMove(MouseEventArgs e) => Mouse = new Vector2(e.X, e.Y);

    public void MouseWheel(MouseEventArgs e) => pendingWheel += e.Delta / 120f;

    public void KeyDown(KeyEventArgs e) => Modifiers(e, true);

    public void KeyUp(KeyEventArgs e) => Modifiers(e, false);

    // A posted key message (the self-test's) leaves the system's key state as it was, so the
    // modifier keys' own events count as well as the state the event reports.
    private bool ctrlKey, shiftKey, altKey;
    private void Modifiers(KeyEventArgs e, bool down)
    {
        if (e.KeyCode == Keys.ControlKey) ctrlKey = down;
        if (e.KeyCode == Keys.ShiftKey) shiftKey = down;
        if (e.KeyCode == Keys.Menu) altKey = down;
        Ctrl = e.Control || ctrlKey; Shift = e.Shift || shiftKey; Alt = e.Alt || altKey;
    }

    public void KeyChar(char c) { if (!char.IsControl(c)) pendingChars.Add(c); }

    /// <summary>Forgets every held key and button, for when the window loses the keyboard and
    /// their releases would never arrive.</summary>
    public void ReleaseAllKeys()
    {
        pendingReleased |= down;
        down = MouseButtons.None;
        Ctrl = Shift = Alt = ctrlKey = shiftKey = altKey = false;
    }
}
