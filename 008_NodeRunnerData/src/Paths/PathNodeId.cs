  namespace NodeRunner.Data.Paths
  {
      /// <summary>
      /// A path node's identity — the area it lives in and its index there, which
      /// together are unique across the whole map.
      /// </summary>
      public readonly record struct PathNodeId(ushort AreaId, ushort NodeId);
  }
