namespace WelreTo.Core.Scenes;

public sealed partial class GtaInfo
{
    /// <summary>How near (metres) a player must come to use the object; carried over to the
    /// collision boxes made from it (<see cref="Tools.AutoCollision.Add"/>).</summary>
    public float InteractionRadius;
    /// <summary>A car generator's heading in degrees, its extras bit mask and its colour
    /// variation (-1: the game picks); carried over like the radius.</summary>
    public float CargenHeading;
    public int CargenExtra;
    public int CargenVariation = -1;
}
