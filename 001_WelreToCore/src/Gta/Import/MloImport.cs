/*
 * Holds an imported interior as plain mutable data: rooms with bounding boxes, portals with corner
 * points and From/To integers, placed entities, collision strings and warnings. Every list starts
 * empty, so callers can append to it directly.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Text.Json;
using CodeWalker.GameFiles;
namespace WelreTo.Core.Gta.Import;
public sealed class MloImport {
  public string Name;
  public List<Room> Rooms = new();
  public List<Portal> Portals = new();
  public List<Entity> Entities = new();
  public List<string> Collisions = new();
  public List<string> Warnings = new();
  public sealed record Room(string Name, Vector3 Min, Vector3 Max, uint TimecycleHash, uint Flags);
  public sealed record Portal(Vector3[] Corners, uint Flags, int From, int To);
  /// <summary>
  /// Hash defaults to 0 when it is not given.
  /// </summary>
  public sealed record Entity(string Archetype, string File, Vector3 Position, Quaternion Rotation, Vector3 Scale, string EntitySet, uint Flags, uint Hash = 0);
}
