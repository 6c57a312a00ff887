using System.Numerics;

namespace NodeRunner.Editor;

/// <summary>
/// One player reported by the game link. It holds the player's
/// <see cref="Position"/> and <see cref="Heading"/>, plus the camera's
/// <see cref="CameraPosition"/> and <see cref="CameraRotation"/> in
/// degrees. <see cref="CameraYaw"/> and <see cref="CameraPitch"/> give
/// the camera's orientation in radians.
/// </summary>
public sealed record GameLinkPlayer(int Id, string Name, Vector3 Position, float Heading, Vector3 CameraPosition, Vector3 CameraRotation, int PreviewRevision = 0) {
    /// <summary>
    /// Degrees become radians. For example, Z = 0 gives (0 + 90) * pi / 180 = pi / 2.
    /// </summary>
    public float CameraYaw => (this.CameraRotation.Z + 90) * float.Pi / 180f; // Gamelink uses 90 degree offset.
    /// <summary>
    /// Pitch uses X without an offset, so X = 90 gives pi / 2.
    /// </summary>
    public float CameraPitch => this.CameraRotation.X * float.Pi / 180f;
}
