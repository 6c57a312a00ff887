namespace NodeRunner.Data.Audio
{
    using System.Collections.Generic;

    /// <summary>
    /// Interior-wide audio settings.
    /// </summary>
    /// <param name="NameHash">Interior name hash.</param>
    /// <param name="Flags">Audio flags.</param>
    /// <param name="WallaSoundSet">Walla sound set.</param>
    /// <param name="Reflections">Reflections.</param>
    /// <param name="Rooms">Room name hashes.</param>
    /// <param name="File">Source file.</param>
    public sealed record InteriorAudioSettings(
        uint NameHash,
        uint Flags,
        uint WallaSoundSet,
        uint Reflections,
        IReadOnlyList<uint> Rooms,
        string File = "");
}
