using System.Numerics;
using NodeRunner.Data.Native.Resources;
using NodeRunner.Data.Recordings;

namespace NodeRunner.Data.Native.Recordings;

/// <summary>
/// Lee un enregistrement de conduite <c>.yvr</c>: la tabla de muestras (puntero en el byte 16,
/// recuento en el 24) da una trama por muestra válida.
/// </summary>
public static class VehicleRecordingReader
{
  /// <summary>Tamaño de una muestra.</summary>
  private const int SampleSize = 32;

  // Cuantificaciones de las muestras.
  private const float VelocityScale = 273.058315592f;
  private const float SteeringScale = 20f;
  private const float WorldLimit = 50000f;

  public static VehicleRecording Read(byte[] data, string name)
  {
    ResourceData resource = new(data);

    // La cabecera re-dirige a cada una de las tablas; aquí nos interesa la de las muestras.
    ulong pointer = resource.UInt64(16);
    int count = resource.UInt16(24);
    // A zero count returns -1, but the loop then never runs, so that offset is never used.
    int start = resource.ResolveArray(pointer, count, SampleSize, "échantillons de l'enregistrement");

    List<VehicleRecordingFrame> frames = new(count);

    for (int i = 0; i < count; i++)
    {
      int o = start + (i * SampleSize);

      Vector3 position = new(Single(resource, o + 20), Single(resource, o + 24), Single(resource, o + 28));
      // Written as a negated less-than so NaN coordinates, which fail every comparison, are
      // dropped too.
      if (!(float.Abs(position.X) < WorldLimit && float.Abs(position.Y) < WorldLimit && float.Abs(position.Z) < WorldLimit))
        continue; // muestra corrompida: no aporta nada y desgarra la trayectoria

      // Stored in milliseconds; e.g. 1500 becomes 1.5 s.
      float time = resource.UInt32(o) / 1000f;
      // Compared with the last kept frame, so frames stay non-decreasing in time; equal times are
      // kept.
      if (frames.Count > 0 && time < frames[^1].Time)
        continue; // los instantes deben crecer; un retroceso es una muestra corrompida

      frames.Add(new VehicleRecordingFrame(
          time,
          position,
          new Vector3(resource.Int16(o + 4), resource.Int16(o + 6), resource.Int16(o + 8)) / VelocityScale,
          new Vector3(SByte(resource, o + 10), SByte(resource, o + 11), SByte(resource, o + 12)) / 127f,
          new Vector3(SByte(resource, o + 13), SByte(resource, o + 14), SByte(resource, o + 15)) / 127f,
          SByte(resource, o + 16) / SteeringScale,
          SByte(resource, o + 17) / 100f,
          SByte(resource, o + 18) / 100f,
          resource.Byte(o + 19) != 0));
    }

    (string groupName, int number) = VehicleRecording.SplitName(name);

    return new VehicleRecording { Name = name, Group = groupName, Number = number, Frames = frames };
  }

  private static sbyte SByte(ResourceData resource, int offset) => (sbyte)resource.Byte(offset);

  /// <summary>
  /// Reinterprets the 32 raw bits as a float, with no numeric conversion.
  /// </summary>
  private static float Single(ResourceData resource, int offset) => BitConverter.Int32BitsToSingle((int)resource.UInt32(offset));
}
