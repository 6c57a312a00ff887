namespace NodeRunner.Data.Maps;

/// <summary>Which way a rotating door's leaf is allowed to turn.</summary>
public enum DoorRotation
{
    Both,
    Negative,
    Positive,
}
