/*
 * Two-valued enum, Solid and Translucent, with no behavior defined.
 */
namespace NodeRunner.Render
{
    public enum ModelPass
    {
        Solid,
        Translucent
    }
}
