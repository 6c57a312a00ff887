using System.Numerics;

namespace NodeRunner.Data.Audio
{
    /// <summary>
    /// Volume d'emission d'une zone audio : centre, taille et rotation en
    /// degres.
    /// </summary>
    public readonly record struct AudioZoneVolume(
        Vector3 Centre,
        Vector3 Size,
        float RotationDegrees);
}
