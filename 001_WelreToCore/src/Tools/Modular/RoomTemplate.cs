using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelreTo.Core.Tools.Modular;

/// <summary>
/// A room's layout, kept as data rather than as pixels: the footprint, and
/// where every item sits. It is what lets a room be rebuilt at any size.
///
/// A piece against a wall keeps either a fixed DISTANCE from the corner it is
/// against or a fixed FRACTION of the wall's length. Hold the distance and it
/// stays against that corner; hold the fraction and a spare metre of wall
/// splits between the two neighbouring gaps instead of gathering at one end.
/// </summary>
public sealed class RoomTemplate
{
	public string Name { get; set; } = "";

	/// <summary>Inward normal of each wall: the walls at y = 0, x = width,
	/// y = depth and x = 0, in that order.</summary>
	public static readonly Vector2[] Inward =
	{
		Vector2.UnitY, -Vector2.UnitX, -Vector2.UnitY, Vector2.UnitX
	};

	public float Width { get; set; }
	public float Depth { get; set; }
	public List<TemplateItem> Items { get; set; } = new();

	// --- reading the layout off a built room ---

	static float WallAngle(int w) => MathF.Atan2(Inward[w].Y, Inward[w].X);

	// Along its own wall, position is X on the walls at y = 0 and y = depth,
	// Y on the other two. Both live in one place so they are never mixed up.
	static float Len(int w, Vector2 size) => w % 2 == 0 ? size.X : size.Y;
	static float AlongOf(int w, Vector2 p) => w % 2 == 0 ? p.X : p.Y;
	static Vector2 WallPoint(int w, float along, Vector2 size) => w switch
	{
		0 => new Vector2(along, 0),
		1 => new Vector2(size.X, along),
		2 => new Vector2(along, size.Y),
		_ => new Vector2(0, along)
	};

	/// <summary>The axis-aligned rectangle an item's footprint covers when
	/// turned to the given heading.</summary>
	public static (Vector2 Min, Vector2 Max) Foot( Vector3 bmin, Vector3 bmax, float yaw )
	{
		var rot = Matrix3x2.CreateRotation( yaw );
		var c = new[]
		{
			new Vector2(bmin.X, bmin.Y), new Vector2(bmax.X, bmin.Y),
			new Vector2(bmax.X, bmax.Y), new Vector2(bmin.X, bmax.Y)
		}.Select( p => Vector2.Transform( p, rot ) ).ToList();
		// Aggregating all four turned corners gives the bounds; for a 2 by 1 foot turned a quarter
		// turn this yields a 1 by 2 box.
		return (c.Aggregate( Vector2.Min ), c.Aggregate( Vector2.Max ));
	}

	/// <summary>
	/// Read a layout off what has been built.
	/// Each entry is one item: archetype, position, heading, its model's own
	/// bounds, and the set it belongs to - or null when it has none.
	///
	/// An item that sits against a wall is stored as the wall it hugs, its gap
	/// from that wall, its place along it and its own heading against it.
	/// Whatever did not end up against a wall is kept as a share of the room.
	/// </summary>
	public static RoomTemplate Capture(
		string name, Vector2 size,
		IEnumerable<(string item, Vector3 pos, float yaw, Vector3 bmin, Vector3 bmax, string? set)> items,
		float near = 0.5f )
	{
		var template = new RoomTemplate { Name = name, Width = size.X, Depth = size.Y };
		foreach ( var (item, pos, yaw, bmin, bmax, set) in items )
		{
			var (fmin, fmax) = Foot( bmin, bmax, yaw );
			var low = new Vector2(pos.X, pos.Y) + fmin;
			var high = new Vector2(pos.X, pos.Y) + fmax;

			// The gap from the footprint to each wall.
			float[] gaps = { low.Y, size.X - high.X, size.Y - high.Y, low.X };
			var fwd = Vector2.Transform( Vector2.UnitY, Matrix3x2.CreateRotation( yaw ) );

			// Of the walls that tie for the shortest gap, the item is counted
			// against the one it FACES away from most directly. Shortest gap
			// alone leaves an item that spans the room with no way to tell
			// which wall its back belongs to.
			var dmin = gaps.Min();
			// The 0.02 tolerance lets near-equal gaps tie, so the heading decides; with no tie the
			// shortest gap wins outright.
			var hug = Enumerable.Range( 0, 4 )
				.Where( i => gaps[i] <= dmin + 0.02f )
				.OrderByDescending( i => Vector2.Dot( fwd, Inward[i] ) )
				.First();

			var entry = new TemplateItem
			{
				Archetype = item,
				Set = set ?? "",
				Z = pos.Z,
				Min = new[] { bmin.X, bmin.Y, bmin.Z },
				Max = new[] { bmax.X, bmax.Y, bmax.Z }
			};

			var mid = (low + high) / 2;
			var offset = new Vector2(pos.X, pos.Y) - mid;
			// Only an item within near of its closest wall is anchored to it; everything else
			// falls through to a room share.
			if ( gaps[hug] <= near )
			{
				entry.Wall = hug;
				entry.Gap = gaps[hug];
				// Heading is stored relative to the wall, so a turn added on rebuild is measured
				// from the same wall.
				entry.Yaw = yaw - WallAngle( hug );
				var along = AlongOf( hug, mid );
				var len = Len( hug, size );
				entry.Along = along;
				// A zero-length wall has no fraction, so the middle, 0.5, stands in.
				entry.AlongShare = len > 0 ? along / len : 0.5f;

				// Is the item also against the wall at either end of this one?
				// If so it keeps its distance from that corner.
				int atStart = hug % 2 == 0 ? 3 : 0, atEnd = hug % 2 == 0 ? 1 : 2;
				// The low end is checked first, so an item filling a wall's whole length keeps its
				// distance from the low corner.
				if ( gaps[atStart] <= near )
				{
					entry.Corner = -1; // the low end of the wall
					entry.CornerGap = gaps[atStart];
				}
				else if ( gaps[atEnd] <= near )
				{
					entry.Corner = 1;
					entry.CornerGap = gaps[atEnd];
				}
			}
			else
			{
				entry.Wall = -1;
				entry.Yaw = yaw;
				entry.Share = new[]
				{
					size.X > 0 ? mid.X / size.X : 0.5f,
					size.Y > 0 ? mid.Y / size.Y : 0.5f
				};

			}
			// Free-standing items use angle 0, so their offset is kept in room axes.
			entry.Offset = RotateBack( offset, entry.Wall >= 0 ? WallAngle( entry.Wall ) : 0f );
			template.Items.Add( entry );
		}
		return template;
	}

	// The offset from the footprint's midpoint to the item's own origin,
	// turned back into the frame of its wall.
	static float[] RotateBack( Vector2 v, float a )
	{
		var r = Vector2.Transform( v, Matrix3x2.CreateRotation( -a ) );
		return new[] { r.X, r.Y };
	}

	static Vector2 Rotate( float[]? v, float a )
	{
		if ( v == null || v.Length < 2 ) return Vector2.Zero;
		return Vector2.Transform( new Vector2( v[0], v[1] ), Matrix3x2.CreateRotation( a ) );
	}

	// --- rebuilding ---

	public sealed record Placement( string Archetype, Vector3 Position, float Yaw, string? Set );

	/// <summary>
	/// Lay out this room at a new size. Anchors are kept: a corner keeps its
	/// gap, a wall keeps its fraction, and a free-standing item keeps the
	/// share of the room it had.
	///
	/// An item that would stick out of the room, overlap a piece already
	/// placed or sit in one of the keep-free areas is left out, and the
	/// reason is added to notPlaced.
	/// </summary>
	public List<Placement> Apply( Vector2 size, List<string> notPlaced, IReadOnlyList<(Vector2 Min, Vector2 Max)>? keepFree = null )
	{
		var result = new List<Placement>();
		var placed = new List<(Vector2 Min, Vector2 Max)>();
		foreach ( var t in Items )
		{
			float yaw;
			Vector2 at;
			var bmin = new Vector3( t.Min[0], t.Min[1], t.Min[2] );
			var bmax = new Vector3( t.Max[0], t.Max[1], t.Max[2] );
			if ( t.Wall >= 0 )
			{
				yaw = WallAngle( t.Wall ) + t.Yaw;

				// The footprint at the item's new heading decides how far its
				// middle stands off the wall and off the corner.
				var (wmin, wmax) = Foot( bmin, bmax, yaw );
				var fsize = wmax - wmin;
				// On walls 0 and 2 the depth off the wall is the footprint's Y extent; on walls 1
				// and 3 it is X.
				var along = t.Wall % 2 == 0 ? fsize.Y : fsize.X;
				var into = t.Wall % 2 == 0 ? fsize.X / 2 : fsize.Y / 2;

				var len = Len( t.Wall, size );
				float u;
				if ( t.Corner < 0 )
				{
					// Against the start of the wall: keep the distance from it.
					u = t.CornerGap + into;
				}
				else if ( t.Corner > 0 )
				{
					// Measured back from the wall's far end: on an 4 m wall, a 0.1 gap and 0.5
					// half-width give u = 3.4.
					u = len - t.CornerGap - into;
				}
				else if ( Math.Abs( len - (Width > 0 && t.Wall % 2 == 0 ? Width : Depth) ) < 0.05f )
				{
					// The wall is the length it was captured at, so the
					// captured position along it is exact.
					u = t.Along;
				}
				else
				{
					// A proportional place: 0.25 of a 6 m wall lands at 1.5 m.
					u = t.AlongShare * len;
				}
				// The middle stands off the wall by the captured gap plus half the footprint's
				// depth.
				at = WallPoint( t.Wall, u, size ) + Inward[t.Wall] * (t.Gap + along / 2);
			}
			else
			{
				yaw = t.Yaw;
				at = new Vector2( t.Share[0] * size.X, t.Share[1] * size.Y );
			}

			// Where the foot falls, centred on where the item should be.
			var (fmin2, fmax2) = Foot( bmin, bmax, yaw );
			var foot = (fmax2 - fmin2) / 2;
			var fmin = at - foot;
			var fmax = at + foot;
			// The 0.02 slack lets an item captured flush against a wall, or a hair past it from
			// float error, still count as fitting.
			var fits = fmin.X >= -0.02f && fmin.Y >= -0.02f && fmax.X <= size.X + 0.02f && fmax.Y <= size.Y + 0.02f;
			// A rug or a wall art has near-zero height. It does not block
			// other pieces, and other pieces do not block it.
			bool flat = (t.Max[2] - t.Min[2]) < 0.06f;

			// Nor does anything mounted above 1.2 m: it claims no floor.
			bool blocker = t.Z > 1.2f;

			string? why = null;
			if ( !fits )
				why = "too big for the room";
			else if ( !flat && !blocker && placed.Any( p => fmin.X < p.Max.X - 0.02f && fmax.X > p.Min.X + 0.02f && fmin.Y < p.Max.Y - 0.02f && fmax.Y > p.Min.Y + 0.02f ) )
				why = "over another piece";
			else if ( !flat && !blocker && keepFree != null && keepFree.Any( f => fmin.X < f.Max.X && fmax.X > f.Min.X && fmin.Y < f.Max.Y && fmax.Y > f.Min.Y ) )
				why = "in a door's way";
			// A rejected item is skipped and not added to placed, so it cannot block anything
			// after it.
			if ( why != null )
			{
				notPlaced.Add( $"{t.Archetype}: {why}" );
				continue;
			}
			if ( !flat && !blocker )
				placed.Add( (fmin, fmax) );

			// The origin is restored by turning the stored offset back out of the wall's frame.
			var offset = Rotate( t.Offset, t.Wall >= 0 ? WallAngle( t.Wall ) : 0f );
			result.Add( new Placement( t.Archetype, new Vector3( at + offset, t.Z ), yaw, t.Set ) );
		}
		return result;
	}

	public string ToJson()
	{
		return JsonSerializer.Serialize( this, new JsonSerializerOptions { WriteIndented = true } );
	}

	/// <summary>
	/// Throws on malformed JSON; a literal null yields null despite the suppression.
	/// </summary>
	public static RoomTemplate FromJson( string s ) =>
		JsonSerializer.Deserialize<RoomTemplate>( s )!;
}

public sealed class TemplateItem
{
	public string Archetype { get; set; } = "";

	/// <summary>Against a wall, which one and how far from it.</summary>
	public int Wall { get; set; } = -1;
	public float Gap { get; set; }

	/// <summary>Along that wall, as a fraction of its length.</summary>
	public float AlongShare { get; set; }

	/// <summary>Which end of that wall this item is against, if any -
	/// 0 for neither, -1 low, 1 high - and how far it stands from the wall
	/// at that end.</summary>
	public int Corner { get; set; }
	public float CornerGap { get; set; }

	/// <summary>Free-standing instead: where in the room, as fractions.</summary>
	public float[] Share { get; set; } = new float[] { 0.5f, 0.5f };

	/// <summary>Angle against its wall, or the room's axes if free-standing.</summary>
	public float Yaw { get; set; }

	/// <summary>How far the item's origin sits from its footprint's middle,
	/// turned back into its wall's frame.</summary>
	public float[] Offset { get; set; } = new float[2];

	public float Along { get; set; }
	public float Z { get; set; }

	/// <summary>The item's own bounds, kept so where it lands can be
	/// checked against the room.</summary>
	public float[] Min { get; set; } = new float[3];
	public float[] Max { get; set; } = new float[3];

	/// <summary>The set this item belonged to when it was captured, or empty
	/// if none.</summary>
	public string Set { get; set; } = "";
}
