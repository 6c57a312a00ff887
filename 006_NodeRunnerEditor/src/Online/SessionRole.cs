/*
 * Names the two session roles, Host and Guest.
 */
namespace NodeRunner.Editor.Online;

public enum SessionRole
{
    Host,
    Guest
}
