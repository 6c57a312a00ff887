namespace WelreTo.Editor;

/// <summary>The interface look the user chose: Blender-like or Max-like.</summary>
public enum UiMode
{
    Blender,
    Max,
}

/// <summary>The key and mouse bindings. Standard is Blender's standard keymap under its own
/// name; Industry is the Industry Compatible one.</summary>
public enum Keymap
{
    Blender,
    Standard = Blender,
    Industry,
    Max,
}
