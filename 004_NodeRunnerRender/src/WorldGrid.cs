/*
 * Adds a flat grid on the z=0 plane around the camera to a line renderer, plus three 100-unit
 * colored axis lines from near the origin, and returns the half-extent it used.
 */
using System;
using System.Numerics;

namespace NodeRunner.Render
{
    public static class WorldGrid
    {
        private const int MaxHalfCount = 250;
        public static readonly Vector4 DefaultColor = new(0.55f, 0.58f, 0.62f, 0.6f);
        private static readonly Vector4 AxisXColor = new(0.9f, 0.25f, 0.25f, 1f);
        private static readonly Vector4 AxisYColor = new(0.25f, 0.85f, 0.3f, 1f);
        private static readonly Vector4 AxisZColor = new(0.3f, 0.5f, 1f, 1f);

        /// <summary>Adds a camera-anchored plane scaled to distance. A non-positive spacing picks 10 or 100.</summary>
        public static float AddTo(ColorRenderer lines, Vector3 cameraPosition, float spacing = 0, Vector4? color = null)
        {
            var minor = color ?? DefaultColor;
            // Dimmed copy of the base color; in the loop, lines on multiples of the major spacing
            // get the base color and all others this one.
            var major = new Vector4(minor.X * 0.65f, minor.Y * 0.65f, minor.Z * 0.68f, minor.W * 0.58f);
            // Extent grows with camera height: z=150 gives 600, z=50 clamps to 500, z=5000 clamps
            // to 8000.
            float distance = Math.Clamp(MathF.Abs(cameraPosition.Z) * 4f, 500f, 8000f);
            if (spacing <= 0) spacing = distance <= 1000f ? 10f : 100f;
            // Caps lines at 250 per side; spacing 1 turns 500 into 250.
            distance = MathF.Min(distance, spacing * MaxHalfCount);
            float majorSpacing = spacing * 10f;
            // Snapping the center to the major spacing keeps lines fixed in world space as the
            // camera moves; x=1234 with spacing 10 centers on 1200.
            float centerX = MathF.Round(cameraPosition.X / majorSpacing) * majorSpacing;
            float centerY = MathF.Round(cameraPosition.Y / majorSpacing) * majorSpacing;
            // For z=150 and spacing 10, extent 600 gives halfCount 60, so 121 lines run each way,
            // x from 600 to 1800.
            int halfCount = (int)MathF.Ceiling(distance / spacing);
            float minX = centerX - halfCount * spacing, maxX = centerX + halfCount * spacing;
            float minY = centerY - halfCount * spacing, maxY = centerY + halfCount * spacing;
            for (int i = -halfCount; i <= halfCount; i++)
            {
                float x = centerX + i * spacing;
                float y = centerY + i * spacing;
                lines.AddLine(new Vector3(x, minY, 0), new Vector3(x, maxY, 0), IsMajor(x, majorSpacing) ? color ?? DefaultColor : major);
                lines.AddLine(new Vector3(minX, y, 0), new Vector3(maxX, y, 0), IsMajor(y, majorSpacing) ? color ?? DefaultColor : major);
            }
            // Axes are lifted 0.05 off the grid plane.
            var axis = new Vector3(0, 0, 0.05f);
            lines.AddLine(axis, axis + new Vector3(100, 0, 0), AxisXColor);
            lines.AddLine(axis, axis + new Vector3(0, 100, 0), AxisYColor);
            lines.AddLine(axis, axis + new Vector3(0, 0, 100), AxisZColor);
            return distance;
        }

        private static bool IsMajor(float value, float majorSpacing)
            => MathF.Abs(MathF.IEEERemainder(value, majorSpacing)) < 0.5f;
    }
}
