/*
 * Value record for one selected door: model hash, name, position, heading and kind.
 */
using System.Numerics;

namespace NodeRunner.Editor;

public readonly record struct DoorItem(uint Hash, string Name, Vector3 Position, float Heading, DoorKind Kind = DoorKind.Hinged);
