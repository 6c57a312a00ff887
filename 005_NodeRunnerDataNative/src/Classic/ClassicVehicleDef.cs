namespace NodeRunner.Data.Native.Classic;

/// <summary>One vehicle definition — a vehicle's model, texture dictionary and optional wheel set.</summary>
public sealed record ClassicVehicleDef(
    int Id,
    string Name,
    string TextureDictionary,
    int WheelModel = -1,
    float WheelScale = 1f);
