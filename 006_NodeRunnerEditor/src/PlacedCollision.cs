using System.Numerics;
using NodeRunner.Data.Collisions;

namespace NodeRunner.Editor;

/// A collision mesh and where it is placed in the world.
public readonly record struct PlacedCollision(CollisionMesh Mesh, Matrix4x4 Transform);
