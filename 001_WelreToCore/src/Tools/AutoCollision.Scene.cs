namespace WelreTo.Core.Tools;

using System.Numerics;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;

public static partial class AutoCollision
{
    /// <summary>Adds the collision boxes of <paramref name="m"/> (placed by
    /// <paramref name="world"/>) to the scene as collision objects named after
    /// <paramref name="baseName"/>, one per loose part or one for all, oriented or not. Each box
    /// takes the given role, interaction radius and car generator values. Returns how many were
    /// added.</summary>
    public static int Add(Scene scene, PolyMesh m, Matrix4x4 world, bool perPart, bool oriented, string baseName,
        GtaRole role, float interactionRadius, float cargenHeading, int cargenExtra, int cargenVariation)
    {
        int n = 0;
        foreach (var b in Boxes(m, world, perPart ? Mode.PerPart : Mode.Single, oriented))
        {
            // The box mesh stands on z = 0, so it is lowered by its half height to centre it on
            // the box's centre.
            var size = b.Half * 2;
            var mesh = Primitives.Box(MathF.Max(size.X, 1e-3f), MathF.Max(size.Y, 1e-3f), MathF.Max(size.Z, 1e-3f));
            mesh.Transform(Matrix4x4.CreateTranslation(0, 0, -MathF.Max(size.Z, 1e-3f) / 2));
            var o = scene.Add(baseName, mesh, b.Center, GtaObjectType.Collision);
            o.Name = scene.UniqueName(baseName);
            o.Rotation = b.Rotation;
            o.Gta.Role = role;
            o.Gta.NoAutoCollision = true;
            o.Gta.InteractionRadius = interactionRadius;
            o.Gta.CargenHeading = cargenHeading;
            o.Gta.CargenExtra = cargenExtra;
            o.Gta.CargenVariation = cargenVariation;
            n++;
        }
        return n;
    }
}
