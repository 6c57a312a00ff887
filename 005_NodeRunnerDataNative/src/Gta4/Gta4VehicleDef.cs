/*
 * Immutable record holding one entry parsed from a vehicles.ide cars line, together with the path
 * of the file it was read from.
 */
namespace NodeRunner.Data.Native.Gta4
{
    public sealed record Gta4VehicleDef(
        string Model,
        string TextureDictionary,
        string Type,
        string HandlingId,
        string GameName,
        string Anims,
        int Frequency,
        int MaxNumber,
        float WheelScaleFront,
        float WheelScaleRear,
        float DirtLevel,
        int Swankness,
        float LodMultiplier,
        string Flags,
        string Source);
}
