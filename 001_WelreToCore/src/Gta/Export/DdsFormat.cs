namespace WelreTo.Core.Gta.Export;

/// <summary>Pixel formats of the DDS files the exporter writes.</summary>
public enum DdsFormat
{
    Dxt1 = 0,
    Dxt5 = 1,
    A8R8G8B8 = 2,
    Bc5 = 3,
}
