"""The example add-on bundled with Landenor: Add-ons > Drop to Ground puts each selected object
on the ground (its lowest point at z = 0)."""
import poly


def drop_to_ground():
    for o in poly.context.selected:
        low = o.WorldBounds().Item1
        o.Position = poly.Vector3(o.Position.X, o.Position.Y, o.Position.Z - low.Z)
    print("dropped", len(poly.context.selected), "object(s)")


poly.register_menu("Drop to Ground", drop_to_ground)
