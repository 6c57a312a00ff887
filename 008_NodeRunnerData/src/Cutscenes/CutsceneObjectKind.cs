namespace NodeRunner.Data.Cutscenes;

/// <summary>What a cutscene object creates when the player reaches its cue.</summary>
public enum CutsceneObjectKind
{
    Other,
    Ped,
    Prop,
    Vehicle,
    Weapon,
    Camera,
    Audio,
    Subtitle,
    Light,
    AnimatedLight,
    HiddenModel,
    FixupModel,
    BlockingBounds,
    ParticleEffect,
    Overlay,
    ScreenFade,
    Decal,
    AnimationManager,
    AssetManager,
}
