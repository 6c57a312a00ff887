  using System.Numerics;

  namespace NodeRunner.Data.Paths
  {
      /// <summary>One path area's nodes and links.</summary>
      public sealed class PathNodeArea
      {
          /// <summary>Areas tile the map in a 32×32 grid.</summary>
          public const int GridSize = 32;

          /// <summary>
          /// GridSize squared, one id per grid cell, so ids run 0 to 1023.
          /// </summary>
          public const int AreaCount = 1024;

          /// <summary>Size of one area.</summary>
          public const float AreaSize = 512f;

          /// <summary>The world's lower bound — coordinates run from this to the upper end of the 32×32 grid.</summary>
          public const float WorldMin = -8192f;

          public required int AreaId { get; init; }
          public required IReadOnlyList<PathNode> Nodes { get; set; }
          public required IReadOnlyList<PathLink> Links { get; set; }

          public int VehicleNodeCount { get; set; }

          public int PedestrianNodeCount { get; set; }

          /// <summary>
          /// Link indices at or past Links.Count are skipped rather than thrown on, so fewer than
          /// LinkCount links may be yielded.
          /// </summary>
          public IEnumerable<PathLink> LinksOf(PathNode node)
          {
              for (var i = 0; i < node.LinkCount; i++)
              {
                  var linkIndex = node.FirstLink + i;
                  if (linkIndex < Links.Count)
                      yield return Links[linkIndex];
              }
          }

          /// <summary>The area holding a position — -1 outside the grid.</summary>
          public static int AreaIdAt(Vector2 position)
          {
              // Floor rather than a cast, so positions just below WorldMin give -1 instead of
              // rounding to cell 0. For example, X = -8000 gives floor(192 / 512) = 0.
              var x = (int)MathF.Floor((position.X - WorldMin) / AreaSize);
              var y = (int)MathF.Floor((position.Y - WorldMin) / AreaSize);
              // Row-major: id = y * 32 + x, so cell (3, 2) is area 67. Positions at or past
              // WorldMin + 16384 fall outside the grid.
              return x < 0 || x >= GridSize || y < 0 || y >= GridSize ? -1 : y * GridSize + x;
          }
      }
  }
