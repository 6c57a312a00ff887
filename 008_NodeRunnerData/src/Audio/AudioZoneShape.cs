/*
 * Byte-sized enum naming three audio zone shapes: box, sphere and line.
 */
namespace NodeRunner.Data.Audio;

public enum AudioZoneShape : byte
{
    Box,
    Sphere,
    Line,
}
