using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using System.Text;

namespace NodeRunner.Editor;

/// <summary>
/// The walls, floor and ceiling built around a room, with the collision and
/// archetype XML that go with them.
///
/// Coordinates are in the room's own space: X centred, Y measured from the
/// front wall, Z from the floor.
/// </summary>
public static class RoomShell
{
    public enum Surface { Floor, Wall, Ceiling }

    /// <summary>
    /// A flat rectangle. Corners run Origin, Origin + U, Origin + U + V,
    /// Origin + V; the normal is U × V.
    /// </summary>
    public readonly record struct Face(Surface Surface, Vector3 Origin, Vector3 U, Vector3 V)
    {
        public Vector3 Normal => Vector3.Normalize(Vector3.Cross(U, V));

        public Vector3[] Corners => [Origin, Origin + U, Origin + U + V, Origin + V];

        /// <summary>
        /// V is negated so texture rows run downward as the face rises; one texture unit spans one
        /// unit of length.
        /// </summary>
        public Vector2[] TexCoords =>
        [
            Vector2.Zero,
            new(U.Length(), 0),
            new(U.Length(), -V.Length()),
            new(0, -V.Length()),
        ];
    }

    /// <summary>Thickness of the walls, floor and ceiling.</summary>
    public const float Thickness = 0.2f;

    /// <summary>
    /// The walls, floor and ceiling around a room of the given width, depth and
    /// height, with a doorway of the given size cut in the front wall.
    /// </summary>
    public static List<Face> Faces(Vector3 roomSize, float doorWidth, float doorHeight)
    {
        float halfWidth = roomSize.X * 0.5f;
        float depth = roomSize.Y;
        float height = roomSize.Z;
        // Door size is clamped to the room; with doorWidth 1 and width 4, halfDoor is 0.5 and each
        // side piece of the front wall is 1.5 wide.
        float halfDoor = Math.Min(doorWidth, roomSize.X) * 0.5f;
        float doorTop = Math.Min(doorHeight, height);
        // The front wall is never deeper than half the room, so a shallow room still leaves space
        // behind the doorway.
        float sideWallX = Math.Min(Thickness, depth * 0.5f);

        var faces = new List<Face>
        {
            new(Surface.Floor,   new(-halfWidth, 0, 0),        new(2 * halfWidth, 0, 0), new(0, depth, 0)),
            new(Surface.Ceiling, new(-halfWidth, depth, height), new(2 * halfWidth, 0, 0), new(0, -depth, 0)),

            // Back wall, seen from inside the room.
            new(Surface.Wall, new(-halfWidth, depth, 0), new(2 * halfWidth, 0, 0), new(0, 0, height)),

            // Side walls.
            new(Surface.Wall, new(-halfWidth, 0, 0), new(0, depth, 0), new(0, 0, height)),   // left
            new(Surface.Wall, new(halfWidth, depth, 0), new(0, -depth, 0), new(0, 0, height)),  // right
        };

        // Pieces under 0.01 are skipped, so a door as wide as the room leaves no side pieces.
        if (halfWidth - halfDoor > 0.01f)
        {
            // The inner faces of the front wall sit at sideWallX and face into the room; U runs
            // towards negative X so U × V points into +Y.
            faces.Add(new Face(Surface.Wall, new(-halfDoor, sideWallX, 0), new(-(halfWidth - halfDoor), 0, 0), new(0, 0, height)));
            faces.Add(new Face(Surface.Wall, new(halfWidth, sideWallX, 0), new(-(halfWidth - halfDoor), 0, 0), new(0, 0, height)));
        }
        // With a door as tall as the room, no lintel is added above it.
        if (height - doorTop > 0.01f)
        {
            faces.Add(new Face(Surface.Wall, new(halfDoor, sideWallX, doorTop), new(-(2 * halfDoor), 0, 0), new(0, 0, height - doorTop)));
        }

        // The doorway's sides and top.
        faces.Add(new Face(Surface.Wall, new(-halfDoor, 0, 0), new(0, sideWallX, 0), new(0, 0, doorTop)));
        // The two jambs run in opposite directions along Y, so their normals both face into the
        // opening.
        faces.Add(new Face(Surface.Wall, new(halfDoor, sideWallX, 0), new(0, -sideWallX, 0), new(0, 0, doorTop)));
        if (height - doorTop > 0.01f)
        {
            // The lintel's underside is only built when there is a lintel above the doorway.
            faces.Add(new Face(Surface.Wall, new(-halfDoor, sideWallX, doorTop), new(2 * halfDoor, 0, 0), new(0, -sideWallX, 0)));
        }

        return faces;
    }

    /// <summary>
    /// Collision boxes for the same room, each as its min and max corner, lying
    /// outside the drawn surfaces. Only the floor is flagged Gameplay.
    /// </summary>
    public static List<(Vector3 Min, Vector3 Max, bool Gameplay)> Slabs(Vector3 roomSize, float doorWidth, float doorHeight)
    {
        float halfWidth = roomSize.X * 0.5f;
        float depth = roomSize.Y;
        float height = roomSize.Z;
        float halfDoor = Math.Min(doorWidth, roomSize.X) * 0.5f;
        float doorTop = Math.Min(doorHeight, height);
        float t = Thickness;

        var slabs = new List<(Vector3 Min, Vector3 Max, bool Gameplay)>
        {
            // Floor and ceiling run the whole width, so the corners are covered.
            (new(-halfWidth - t, -t, -t), new(halfWidth + t, depth + t, 0), true),
            (new(-halfWidth - t, -t, height), new(halfWidth + t, depth + t, height + t), false),

            // Back wall, then the two side walls reaching past the corners.
            (new(-halfWidth, depth, 0), new(halfWidth, depth + t, height), false),
            (new(-halfWidth - t, 0, 0), new(-halfWidth, depth + t, height), false),
            (new(halfWidth, 0, 0), new(halfWidth + t, depth + t, height), false),
        };

        // Front wall, in pieces around the doorway.
        float wallDepth = Math.Min(t, depth * 0.5f);

        if (halfWidth - halfDoor > 0.01f)
        {
            slabs.Add((new(-halfWidth, 0, 0), new(-halfDoor, wallDepth, height), false));
            slabs.Add((new(halfDoor, 0, 0), new(halfWidth, wallDepth, height), false));
        }
        if (height - doorTop > 0.01f)
        {
            slabs.Add((new(-halfDoor, 0, doorTop), new(halfDoor, wallDepth, height), false));
        }

        return slabs;
    }

    internal const string TypeFlags = "MAP_WEAPON, MAP_DYNAMIC, MAP_ANIMAL, MAP_COVER, MAP_VEHICLE";
    internal const string IncludeFlags = "VEHICLE_NOT_BVH, VEHICLE_BVH, PED, RAGDOLL, ANIMAL, ANIMAL_RAGDOLL, OBJECT, PLANT, PROJECTILE, EXPLOSION, FORKLIFT_FORKS, TEST_WEAPON, TEST_CAMERA, TEST_AI, TEST_SCRIPT, TEST_VEHICLE_WHEEL, GLASS";

    /// <summary>
    /// Collision as `.ybn` XML : a Composite holding one GeometryBVH with a Box
    /// per slab. <paramref name="material"/> is the surface type of both
    /// materials; <paramref name="room"/> is set on the one the gameplay boxes use.
    /// </summary>
    public static string CollisionXml(
        IReadOnlyList<(Vector3 Min, Vector3 Max, bool Gameplay)> slabs,
        int material, int room = 1)
    {
        // The invariant culture keeps the decimal point a dot whatever the user's locale, and at
        // most five decimals are written.
        static string F(float v) => v.ToString("0.#####", CultureInfo.InvariantCulture);

        var points = new StringBuilder();
        var polys = new StringBuilder();
        int n = 0;

        foreach (var (min, max, gameplay) in slabs)
        {
            Vector3 centre = (min + max) * 0.5f;
            Vector3 half = (max - min) * 0.5f;

            // Four alternating corners of the box.
            Vector3[] v =
            [
                centre + half,
                centre + new Vector3(half.X, -half.Y, -half.Z),
                centre + new Vector3(-half.X, half.Y, -half.Z),
                centre + new Vector3(-half.X, -half.Y, half.Z),
            ];

            foreach (var p in v)
                points.Append(F(p.X)).Append(", ").Append(F(p.Y)).Append(", ").Append(F(p.Z)).Append('\n');

            // Gameplay boxes use the second material, which carries the room id.
            polys.Append($"<Box m=\"{(gameplay ? 1 : 0)}\" v1=\"{n}\" v2=\"{n + 1}\" v3=\"{n + 2}\" v4=\"{n + 3}\" />\n");
            // Vertex indices go up by four per slab, so each Box points at the four lines written
            // just above it.
            n += 4;
        }

        return
$$"""
<?xml version="1.0" encoding="UTF-8"?>
<BoundsFile>
 <Bounds type="Composite">
  <Children>
   <Item type="GeometryBVH">
    <CompositeTransform>1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1</CompositeTransform>
    <CompositeFlags1>{{TypeFlags}}</CompositeFlags1>
    <CompositeFlags2>{{IncludeFlags}}</CompositeFlags2>
    <GeometryCenter x="0" y="0" z="0" />
    <Materials>
     <Item><Type value="{{material}}" /></Item>
     <Item><Type value="{{material}}" /><RoomID value="{{room}}" /></Item>
    </Materials>
    <Vertices>
{{points}}</Vertices>
    <Polygons>
{{polys}}</Polygons>
   </Item>
  </Children>
 </Bounds>
</BoundsFile>
""";
    }

    /// <summary>
    /// The `.ytyp` XML declaring one drawable archetype with its name, texture
    /// dictionary, draw distance and bounds.
    /// </summary>
    public static string TypesXml(string name, string textureDictionary,
                                  float lodDistance, Vector3 boxMin, Vector3 boxMax)
    {
        static string F(float v) => v.ToString("0.#####", CultureInfo.InvariantCulture);
        static string V(string tag, Vector3 v) => $"<{tag} x=\"{F(v.X)}\" y=\"{F(v.Y)}\" z=\"{F(v.Z)}\" />";

        Vector3 centre = (boxMin + boxMax) * 0.5f;

        return
$$"""
<?xml version="1.0" encoding="UTF-8"?>
<CMapTypes>
 <extensions />
 <archetypes>
  <Item type="CBaseArchetypeDef">
   <lodDist value="{{F(lodDistance)}}" />
   <flags value="0" />
   <specialAttribute value="0" />
   {{V("bbMin", boxMin)}}
   {{V("bbMax", boxMax)}}
   {{V("bsCentre", centre)}}
   <bsRadius value="{{F(Vector3.Distance(boxMin, boxMax) * 0.5f)}}" />
   <hdTextureDist value="5" />
   <name>{{name}}</name>
   <textureDictionary>{{textureDictionary}}</textureDictionary>
   <clipDictionary />
   <drawableDictionary />
   <physicsDictionary />
   <assetType>ASSET_TYPE_DRAWABLE</assetType>
   <assetName>{{name}}</assetName>
   <extensions />
  </Item>
 </archetypes>
 <name>{{name}}</name>
 <dependencies />
 <compositeEntityTypes />
</CMapTypes>
""";
    }
}
