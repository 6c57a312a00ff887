namespace WelreTo.Core.Tools.Modular;

/// <summary>What is wrong with a placed item, as flags: it may be several at once.</summary>
[Flags]
public enum PlaceProblem
{
    None = 0,
    CrossesWall = 1,
    OutsideShell = 2,
    BlocksDoor = 4,
}
