/*
 * Tessellates primitive shapes into one triangle soup held in parallel lists, one entry per
 * triangle for material, polygon tag and flags. The box, sphere, capsule and cylinder methods all
 * go through AddOrientedBox, AddCapsule or AddQuad, and end in AddTriangle. Polygon and Flags are
 * read at each AddTriangle, so set them before adding a shape. Build copies everything into a
 * CollisionMesh but does not reset the builder, so later additions pile onto the same lists.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace NodeRunner.Data.Collisions
{
    /// <summary>
    /// Construit un mesh de collision a partir de primitives : chaque forme
    /// du gizmo (boite orientee, sphere, capsule, cylindre ou quad d'occlusion)
    /// est tesselee en triangles avec le materiau choisi.
    /// </summary>
    public sealed class CollisionMeshBuilder
    {
        /// <summary>
        /// Segments around each ring: 12 steps of 30 degrees.
        /// </summary>
        private const int RoundSegments = 12;

        /// <summary>
        /// Vertices are never shared, so the vertex count is always three times the triangle count.
        /// </summary>
        private readonly List<Vector3> _vertices = [];
        private readonly List<int> _indices = [];
        private readonly List<byte> _materials = [];
        private readonly List<int> _polygons = [];
        private readonly List<ushort> _flags = [];

        public int TriangleCount => _materials.Count;

        /// <summary>
        /// Indice d'origine ajoute a tous les triangles construits ensuite :
        /// identifie le gizmo auquel ils appartiennent, pour pouvoir les
        /// retirer en bloc lorsqu'il est deplace.
        /// </summary>
        public int Polygon { get; set; } = -1;

        /// <summary>
        /// Stamped on every triangle added afterwards; the default is 0.
        /// </summary>
        public ushort Flags { get; set; }

        public void AddTriangle(Vector3 a, Vector3 b, Vector3 c, byte material)
        {
            // Index of the first new vertex; for example, after two triangles i is 6 and the
            // indices 6, 7 and 8 are added.
            var i = _vertices.Count;
            _vertices.Add(a);
            _vertices.Add(b);
            _vertices.Add(c);
            _indices.Add(i);
            _indices.Add(i + 1);
            _indices.Add(i + 2);
            _materials.Add(material);
            _polygons.Add(Polygon);
            _flags.Add(Flags);
        }

        /// <summary>
        /// Boite convexe a partir des 4 coins d'un plan (quad d'occlusion) :
        /// centre = moyenne des coins, demi-axes = milieux des aretes partant
        /// de v1, moins le centre.
        /// </summary>
        public void AddBoxFromCorners(Vector3 v1, Vector3 v2, Vector3 v3, Vector3 v4, byte material)
        {
            var center = (v1 + v2 + v3 + v4) * 0.25f;
            var half = (v1 + v2) * 0.5f - center;
            var halfY = (v1 + v3) * 0.5f - center;
            var halfZ = (v1 + v4) * 0.5f - center;
            AddOrientedBox(center, half, halfY, halfZ, material);
        }

        /// <summary>Boite alignee a orienter par une transformation (centre = milieu de min/max).</summary>
        public void AddBox(Vector3 min, Vector3 max, Matrix4x4 transform, byte material)
        {
            // The centre is transformed as a point, so translation applies; the half-axes use
            // TransformNormal, so only rotation and scale reach them.
            var center = Vector3.Transform((min + max) * 0.5f, transform);
            var half = (max - min) * 0.5f;
            AddOrientedBox(
                center,
                Vector3.TransformNormal(new Vector3(half.X, 0, 0), transform),
                Vector3.TransformNormal(new Vector3(0, half.Y, 0), transform),
                Vector3.TransformNormal(new Vector3(0, 0, half.Z), transform),
                material);
        }

        public void AddOrientedBox(Vector3 center, Vector3 halfX, Vector3 halfY, Vector3 halfZ, byte material)
        {
            Span<Vector3> v = stackalloc Vector3[8];
            // Bits of t choose the signs: bit 1 for X, bit 2 for Y, bit 4 for Z. For example, t =
            // 5 (binary 101) gives center + halfX - halfY + halfZ.
            for (var t = 0; t < 8; t++)
                v[t] = center + ((t & 1) != 0 ? halfX : -halfX) + ((t & 2) != 0 ? halfY : -halfY) + ((t & 4) != 0 ? halfZ : -halfZ);

            // Each face takes the four corners that share one bit; the order of the corners fixes
            // the triangle winding.
            AddQuad(v[0], v[1], v[3], v[2], material);
            AddQuad(v[4], v[6], v[7], v[5], material);
            AddQuad(v[0], v[4], v[5], v[1], material);
            AddQuad(v[2], v[3], v[7], v[6], material);
            AddQuad(v[0], v[2], v[6], v[4], material);
            AddQuad(v[1], v[5], v[7], v[3], material);
        }

        /// <summary>
        /// A zero-length capsule: both hemispheres sit on the same centre and no side band is
        /// added.
        /// </summary>
        public void AddSphere(Vector3 center, float radius, byte material) =>
            AddCapsule(center, center, radius, material);

        public void AddCylinder(Vector3 a, Vector3 b, float radius, byte material)
        {
            var (u, v) = Perpendiculars(b - a);
            for (var step = 0; step < RoundSegments; step++)
            {
                var p = Ring(u, v, radius, step);
                var q = Ring(u, v, radius, step + 1);
                AddQuad(a + p, a + q, b + q, b + p, material);
                // End caps are fans from a and b with opposite vertex order.
                AddTriangle(a, a + q, a + p, material);
                AddTriangle(b, b + p, b + q, material);
            }
        }

        public void AddCapsule(Vector3 a, Vector3 b, float radius, byte material)
        {
            var axis = b - a;
            var (u, v) = Perpendiculars(axis);
            // A degenerate axis falls back to Z, as Perpendiculars does, so w stays perpendicular
            // to u and v.
            var w = axis.LengthSquared() > 1e-8f ? Vector3.Normalize(axis) : Vector3.UnitZ;

            // Demi-spheres : 6 bandes de latitude, les 3 du bas autour de a
            // et les 3 du haut autour de b, faites de quads.
            const int rings = 6;
            for (var i = 0; i < rings; i++)
            {
                // Latitudes run from -90 to +90 degrees in 30-degree bands; i = 0 covers -90 to
                // -60.
                var lat0 = MathF.PI * (i / (float)rings - 0.5f);
                var lat1 = MathF.PI * ((i + 1) / (float)rings - 0.5f);
                // Bands 0 to 2 sit around a and bands 3 to 5 around b, so the equator is stretched
                // into the gap between the ends.
                var center = i < rings / 2 ? a : b;
                for (var step = 0; step < RoundSegments; step++)
                    AddQuad(
                        center + Point(u, v, w, radius, lat0, step),
                        center + Point(u, v, w, radius, lat0, step + 1),
                        center + Point(u, v, w, radius, lat1, step + 1),
                        center + Point(u, v, w, radius, lat1, step),
                        material);
            }

            // The side band exists only when the ends differ: 144 hemisphere triangles plus 24
            // side triangles gives 168.
            if (axis.LengthSquared() > 1e-8f)
                for (var step = 0; step < RoundSegments; step++)
                {
                    var p = Ring(u, v, radius, step);
                    var q = Ring(u, v, radius, step + 1);
                    AddQuad(a + p, a + q, b + q, b + p, material);
                }
        }

        public CollisionMesh? Build()
        {
            // With nothing added the result is null, not an empty mesh.
            if (_vertices.Count == 0) return null;

            // Starting at the float extremes makes the first vertex replace both bounds.
            var min = new Vector3(float.MaxValue);
            var max = new Vector3(float.MinValue);
            foreach (var v in _vertices)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }

            // ToArray snapshots the lists, so later additions do not change a mesh already built.
            return new CollisionMesh
            {
                BoundsMin = min,
                BoundsMax = max,
                Vertices = _vertices.ToArray(),
                Indices = _indices.ToArray(),
                Materials = _materials.ToArray(),
                Polygons = _polygons.ToArray(),
                Flags = _flags.ToArray(),
            };
        }

        private void AddQuad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, byte material)
        {
            AddTriangle(a, b, c, material);
            AddTriangle(a, c, d, material);
        }

        private static Vector3 Ring(Vector3 u, Vector3 v, float radius, int step)
        {
            // For example, step 3 gives π/2, which yields v * radius; step 12 returns to step 0
            // and closes the ring.
            var angle = 2f * MathF.PI * step / RoundSegments;
            return (u * MathF.Cos(angle) + v * MathF.Sin(angle)) * radius;
        }

        private static Vector3 Point(Vector3 u, Vector3 v, Vector3 w, float radius, float latitude, int step) =>
            Ring(u, v, radius * MathF.Cos(latitude), step) + w * (radius * MathF.Sin(latitude));

        private static (Vector3 U, Vector3 V) Perpendiculars(Vector3 axis)
        {
            var w = axis.LengthSquared() > 1e-8f ? Vector3.Normalize(axis) : Vector3.UnitZ;
            // A reference nearly parallel to the axis would make the cross product nearly zero, so
            // X replaces Z once |w.Z| reaches 0.9.
            var reference = MathF.Abs(w.Z) < 0.9f ? Vector3.UnitZ : Vector3.UnitX;
            var u = Vector3.Normalize(Vector3.Cross(w, reference));
            // w and u are unit and perpendicular, so their cross product is unit and (u, v, w) is
            // orthonormal.
            return (u, Vector3.Cross(w, u));
        }
    }
}
