/*
 * Explicit byte values fix each track kind's code; values between them, such as 3, 4 or 9 to 26,
 * have no named member.
 */
namespace NodeRunner.Data.Models;

/// <summary>Animation track kinds.</summary>
public enum AnimationTrackKind : byte
{
    BoneTranslation = 0,
    BoneRotation = 1,
    BoneScale = 2,
    MoverTranslation = 5,
    MoverRotation = 6,
    CameraTranslation = 7,
    CameraRotation = 8,
    CameraFieldOfView = 27,
}
