using System.Numerics;
using NodeRunner.Data.Maps;
using NodeRunner.Editor.Localization;

namespace NodeRunner.Editor;

/// <summary>
/// What's on each side compared to what's in the game: placements the
/// others changed, and objects only one of us did.
/// </summary>
public sealed class MergePlan
{
  /// <summary>
  /// Each move pairs our entity with the placement theirs gave it; applying it overwrites only our
  /// placement.
  /// </summary>
  public List<(MapEntity Ours, Placement To)> Moves { get; } = [];
  public List<MapEntity> Deletions { get; } = [];
  public List<(uint Hash, Placement Where)> Additions { get; } = [];
  public List<MergeConflict> Conflicts { get; } = [];
  /// <summary>
  /// Counts game objects where theirs changed something and ours already ended in the same state,
  /// so nothing is added to the plan for them.
  /// </summary>
  public int AlreadyThere { get; set; }
  /// <summary>
  /// Conflicts and AlreadyThere don't count: a plan with only conflicts is still empty.
  /// </summary>
  public bool IsEmpty => Moves.Count == 0 && Deletions.Count == 0 && Additions.Count == 0;
}

/// <summary>
/// Bringing someone else's version of a map together with ours — the way two
/// people's edits get combined when they edited the same place. It works out
/// against the game what each of them actually changed, so two people moving
/// different things just both apply, two people moving the same thing
/// differently ask which (per object, not per map), and an object only the
/// other version has is just added to a copy of ours — without asking.
/// </summary>
public static class MapMerge
{
  /// <summary>
  /// What "theirs" did relative to the game, set against what ours did.
  /// </summary>
  public static MergePlan Plan(
    IReadOnlyList<MapEntity> gameEntities,
    IReadOnlyList<MapEntity> ours,
    IReadOnlyList<MapEntity> theirs)
  {
    MergePlan plan = new();

    EntityMatch.Result onUs = EntityMatch.Find(gameEntities, ours);
    EntityMatch.Result onTheirs = EntityMatch.Find(gameEntities, theirs);
    int[] match = onUs.Match;
    int[] theirMatch = onTheirs.Match;

    for (int i = 0; i < gameEntities.Count; i++)
    {
      MapEntity game = gameEntities[i];
      // When either side's match is ambiguous the object is never merged, only reported, so no
      // guessed pairing moves or deletes the wrong copy.
      if (onUs.Ambiguous[i] || onTheirs.Ambiguous[i])
      {
        plan.Conflicts.Add(new MergeConflict(game.ArchetypeHash, game.Position, Loc.L("objets du même modèle impossibles à distinguer avec certitude")));
        continue;
      }
      MapEntity? mine = match[i] >= 0 ? ours[match[i]] : null;
      MapEntity? mama = theirMatch[i] >= 0 ? theirs[theirMatch[i]] : null;
      Placement gameAt = Placement.Of(game);

      bool theirsDeleted = mama == null || mama.IsDeleted;
      // A placement within Same's tolerance counts as unmoved, so float noise from a save round
      // trip is not read as an edit.
      bool theirsMoved = mama != null && !Same(gameAt, Placement.Of(mama));
      if (!theirsDeleted && !theirsMoved)
        continue;

      // Missing from ours or marked deleted both mean we removed it; mineUnchanged is true exactly
      // then, not when ours left it alone.
      bool mineUnchanged = mine == null || mine.IsDeleted;
      bool mineMoved = mine != null && !mine.IsDeleted && !Same(gameAt, Placement.Of(mine));

      if (theirsDeleted)
      {
        // Both sides removed it, so there is nothing to do.
        if (mineUnchanged)
          plan.AlreadyThere++;
        else if (mineMoved)
          plan.Conflicts.Add(new MergeConflict(game.ArchetypeHash, game.Position, Loc.L("déplacé ici, supprimé dans l'autre version")));
        else if (mine!.CanEdit)
          plan.Deletions.Add(mine);
        // Ours untouched but not editable: the deletion is silently dropped, not reported as a
        // conflict.
        continue;
      }

      Placement to = Placement.Of(mama!);
      if (mineUnchanged)
        plan.Conflicts.Add(new MergeConflict(game.ArchetypeHash, game.Position, Loc.L("supprimé ici, déplacé dans l'autre version")));
      else if (mineMoved)
      {
        // Both moved it to the same placement: agreement, not a conflict.
        if (Same(Placement.Of(mine!), to))
          plan.AlreadyThere++;
        else
          plan.Conflicts.Add(new MergeConflict(game.ArchetypeHash, game.Position, Loc.L("déplacé différemment dans les deux versions")));
      }
      else if (mine!.CanEdit)
        plan.Moves.Add((mine, to));
    }

    // whatever theirs has that isn't in the game is an object made there —
    // placing one isn't the same as removing one, so it's just added to a
    // copy of our version, and there is nothing to decide
    HashSet<int> theirMatched = new(theirMatch.Where(m => m >= 0));
    for (int i = 0; i < theirs.Count; i++)
    {
      // Unmatched entries that were candidates in an ambiguous match are skipped, since they may
      // be game objects and adding them would duplicate one.
      if (!theirMatched.Contains(i) && !onTheirs.OtherAmbiguous[i])
        plan.Additions.Add((theirs[i].ArchetypeHash, Placement.Of(theirs[i])));
    }
    return plan;
  }

  /// <summary>Which entity each game entity is in <paramref name="other"/>, by the same rule the plan uses (<c>-1</c> where it's gone).</summary>
  public static int[] Match(IReadOnlyList<MapEntity> gameEntities, IReadOnlyList<MapEntity> other)
    => EntityMatch.Find(gameEntities, other).Match;

  /// <summary>
  /// Tolerances are on squared distances: 1e-6 is about 0.001 units of position and 1e-8 about
  /// 0.0001 of scale. Dot is taken absolute because q and -q are the same rotation; 0.99999 allows
  /// roughly half a degree.
  /// </summary>
  public static bool Same(Placement a, Placement b)
    => Vector3.DistanceSquared(a.Position, b.Position) < 1e-6f
       && Vector3.DistanceSquared(a.Scale, b.Scale) < 1e-8f
       && MathF.Abs(Quaternion.Dot(a.Orientation, b.Orientation)) > 0.99999f;
}

/// <summary>A difference between the two versions that can't be combined without knowing which one is right.</summary>
public sealed record MergeConflict(uint ArchetypeHash, Vector3 Position, string Reason);
