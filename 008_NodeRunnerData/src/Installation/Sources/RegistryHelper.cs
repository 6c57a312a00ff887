using System.Runtime.Versioning;
using Microsoft.Win32;

namespace NodeRunner.Data.Installation.Sources;

/// <summary>
/// Registry read helpers shared by the installation sources.  Any failure is
/// treated as "not present" — a source never throws for a missing key or
/// non-Windows host.
/// </summary>
internal static class RegistryHelper
{
    /// <summary>
    /// Reads a string value from <c>HKEY_LOCAL_MACHINE</c> in the 64-bit
    /// registry view.
    /// </summary>
    public static string? ReadMachineString( string subKey, string valueName )
    {
        // Returning null off Windows keeps callers portable; ReadString is only reached on
        // Windows, which satisfies its platform attribute.
        return !OperatingSystem.IsWindows()
            ? null
            : ReadString( RegistryHive.LocalMachine, subKey, valueName );
    }

    /// <summary>Reads a string value from the user hive.</summary>
    public static string? ReadUserString( string subKey, string valueName )
    {
        return !OperatingSystem.IsWindows()
            ? null
            : ReadString( RegistryHive.CurrentUser, subKey, valueName );
    }

    /// <summary>
    /// Any exception, including security or IO errors, becomes null so a source can only report
    /// "not present".
    /// </summary>
    [SupportedOSPlatform( "windows" )]
    private static string? ReadString( RegistryHive hive, string subKey, string valueName )
    {
        try
        {
            // The 64-bit view is forced, so WOW6432Node paths are named explicitly by callers
            // rather than redirected.
            using var baseKey = RegistryKey.OpenBaseKey( hive, RegistryView.Registry64 );
            using var key = baseKey.OpenSubKey( subKey );
            // A non-string value such as a DWORD also yields null.
            return key?.GetValue( valueName ) as string;
        }
        catch ( Exception )
        {
            return null;
        }
    }
}
