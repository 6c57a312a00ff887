/*
 * Declares two enumerations: door kinds and door lock formats.
 */
namespace NodeRunner.Editor;

public enum DoorKind
{
    Hinged,
    Sliding,
    Garage,
    Fixed
}

public enum DoorLockFormat
{
    Natives,
    QbDoorlock
}
