namespace NodeRunner.Data.Models;

/// <summary>Paint finish category.</summary>
public enum VehicleFinish
{
    Metallic = 0,
    Matte = 1,
    Util = 2,
    Worn = 3,
    Metal = 4,
    Chrome = 5,
    Chameleon = 6,
    Other = 7,
}

/// <summary>Paint slot of a texture inside the vehicle material.</summary>
public enum VehiclePaintSlot
{
    None = 0,
    Primary,
    Secondary,
    Pearlescent,
    Wheel,
    Unpainted,
    InteriorTrim,
    Dashboard,
}
