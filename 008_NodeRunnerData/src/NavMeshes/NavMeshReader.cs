/*
 * A contract decoding a byte span into one nav mesh tile, and surface kinds.
 */
using System;

namespace NodeRunner.Data.NavMeshes;

public interface INavMeshReader
{
    NavMeshTile Read(ReadOnlySpan<byte> data);
}

public enum NavMeshSurface
{
    Pavement = 0,
    Road = 1,
    Ground = 2,
    SteepSlope = 3,
    Interior = 4,
    Water = 5,
    TrainTrack = 6,
}
