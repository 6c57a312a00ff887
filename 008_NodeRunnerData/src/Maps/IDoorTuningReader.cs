namespace NodeRunner.Data.Maps;

public interface IDoorTuningReader
{
    /// <summary>The tunings and the atlas of the models that name them.</summary>
    (IReadOnlyList<DoorTuning> Tunings, IReadOnlyList<(string Name, string File)> Atlas) Read(byte[] data);
}
