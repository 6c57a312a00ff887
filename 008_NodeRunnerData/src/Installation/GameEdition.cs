/*
 * Two game editions: Legacy is 0 and Enhanced is 1.
 */
namespace NodeRunner.Data.Installation;

public enum GameEdition
{
    Legacy,
    Enhanced
}
