/*
 * Holds a modelling shape's parameters: local-space points, a closed flag, sizes, a 2D profile,
 * arc and lathe settings. Copy returns a duplicate whose point and profile lists can be edited
 * without changing the original.
 */
using System.Numerics;

namespace WelreTo.Core.Mesh
{
    // Modelling shape source.
    public sealed class ShapeData
    {
        public int Kind;
        public List<Vector3> Points = new(); // Local space.
        public bool Closed;
        public float Width = 0.1f;
        public float Depth = 0.05f;
        public float Thickness = 0.05f;
        public int Sides = 8;
        public int FrameStyle = 1;
        public float FrameWidth = 0.12f;
        public float FrameDepth = 0.035f;
        public float Amount = 0.2f;
        public int FilletSegs = 4;
        public List<Vector2> Profile = new();
        public ShapeRender Render;
        public bool Flip;
        public Vector3 Facing;
        public float Fillet;

        public string ProfileName;
        public float ProfileScale = 1f;
        public float RectWidth = 1f;
        public float RectLength = 1f;
        public float Radius = 0.5f;
        public float ArcFrom;
        public float ArcTo = 180f;
        public int Steps = 6;
        public int LatheAxis = 2; // 0 X, 1 Y, 2 Z
        public int LatheSegs = 16;
        public float LatheDegrees = 360f;
        public bool Smooth;

        public ShapeData Copy()
        {
            // MemberwiseClone copies every field shallowly, so both lists would still be shared
            // until the next two lines replace them.
            var d = (ShapeData)MemberwiseClone();
            d.Points = new List<Vector3>(Points);
            // A null Profile becomes an empty list in the copy, so the copy always has a profile
            // list.
            d.Profile = new List<Vector2>(Profile ?? new List<Vector2>());
            return d;
        }
    }
}
