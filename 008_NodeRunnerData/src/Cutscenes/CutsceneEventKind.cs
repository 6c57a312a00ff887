namespace NodeRunner.Data.Cutscenes;

/// <summary>Event payload kinds the player and the rigging code act on.</summary>
public static class CutsceneEventKind
{
    public const int LoadModels = 6;
    public const int UnloadModels = 7;
    public const int EnableHideObject = 14;
    public const int DisableHideObject = 15;
    public const int EnableAnimation = 22;
    public const int DisableAnimation = 23;
    public const int Subtitle = 30;
    public const int PedVariation = 34;
    public const int CameraCut = 43;
}
