  namespace NodeRunner.Data.Paths
  {
      /// <summary>
      /// Loaded path areas, each with its nodes, links and the vehicle and
      /// pedestrian counts kept alongside it.
      /// </summary>
      public sealed class PathAreasState
      {
          /// <summary>
          /// Yields one id per loaded area, in load order; duplicates are not filtered out.
          /// </summary>
          public IEnumerable<int> AreaIds => Areas.Select(a => a.Area.AreaId);

          internal List<AreaState> Areas { get; } = [];

          /// <summary>
          /// Numbers pairs each node id with its own vehicle and pedestrian counts, apart from the
          /// area totals.
          /// </summary>
          internal sealed record AreaState(
              PathNodeArea Area,
              PathNode[] Nodes,
              PathLink[] Links,
              int Vehicles,
              int Pedestrians,
              (PathNodeId Id, int Vehicles, int Pedestrians)[] Numbers);
      }
  }
