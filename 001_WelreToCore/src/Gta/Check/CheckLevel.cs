namespace WelreTo.Core.Gta.Check;

/// <summary>How serious a check result is.</summary>
public enum CheckLevel
{
    Info = 0,
    Warning = 1,
    Error = 2,
}
